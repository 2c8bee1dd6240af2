/*
 * Names the two port actions, open and close.
 */
using System.IO.Ports;

namespace SATLib
{
    public enum PortControl
    {
        ToOpen, //=0
        ToClose //=1
    }
}
