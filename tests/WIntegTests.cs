using System.IO;
using WInteg;
using Xunit;

namespace Tests
{
    public class WIntegTests
    {
        [Fact]
        public void IniFile_le_chave_da_secao_certa()
        {
            string dir = Ambiente.Novo();
            File.WriteAllText(dir + "ATWCFG.INI", "[OUTRA]\r\nNOME=errado\r\n\r\n[SERVIDOR]\r\nnome = localhost\r\nPATH=/var/lib/firebird/\r\n");
            var ini = new IniFile(dir + "ATWCFG.INI");
            Assert.Equal("localhost", ini.IniReadValue("SERVIDOR", "NOME"));
            Assert.Equal("/var/lib/firebird/", ini.IniReadValue("servidor", "PATH"));
            Assert.Equal("", ini.IniReadValue("SERVIDOR", "PORTA"));
            Assert.Equal("", new IniFile(dir + "falta.ini").IniReadValue("SERVIDOR", "NOME"));
        }
    }
}
