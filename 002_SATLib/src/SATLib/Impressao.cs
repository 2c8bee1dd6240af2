/*
 * Picks one printer driver from the model at construction and forwards each print request to it.
 * Each print method calls Util.AvisaInicioImpressao before the driver call and
 * Util.AvisaFimImpressao in finally, so the end notice goes out whether printing succeeds or
 * fails. On failure it also runs in catch, so it is sent twice. Errors are logged with the method
 * name and rethrown.
 */
using System;

namespace SATLib
{
	public class Impressao
    {
		//Formas de Impressao
        public enum Modelo { Epson = 0, Daruma = 1, Bematech = 2, Elgin = 3, EscGenerica = 4, SpoolEscPos = 5, SpoolEscBema = 6 };

		/// <summary>
		/// Set only by the constructor and never reassigned; each print method calls through it.
		/// </summary>
		private IImpressora _Impressora = null;

        public Impressao(Modelo pModeloImpressora, string pPorta, string pVelocidade)
		{
			try 
			{
				// Epson, Elgin and EscGenerica share the EscGenerica driver; Daruma has no case,
				// so it reaches default and the constructor throws.
				switch (pModeloImpressora)
				{
                    case Modelo.Epson:
					case Modelo.Elgin:
					case Modelo.EscGenerica: 
						this._Impressora = new EscGenerica(pPorta, pVelocidade);
						break;
                    case Modelo.SpoolEscPos:
                        this._Impressora = new SpoolEscPos(pPorta, pVelocidade);
                        break;
                    // SpoolEscBema is the Bematech (ESC/Bema) printer.
                    case Modelo.Bematech:
                    case Modelo.SpoolEscBema:
                        this._Impressora = new SpoolEscBema(pPorta, pVelocidade);
                        break;
                    default:
                        throw new NotImplementedException("Modelo de impressora não compatível.");
				}
			}
			catch (Exception e) 
			{
                // Any failure, including the unsupported-model exception, is logged and rethrown,
                // so no instance is left without a driver.
                Util.Log("Erro em Impressao(ctor): " + e.Message);
                throw e;
			}
		}

        public void imprimeExtratoVendaSat(CFe pCfe)
		{
			try
			{
				Util.AvisaInicioImpressao();
				this._Impressora.imprimeCFe(pCfe);

				Util.Log("Antes de publicar a mensagem");
				// Reached only after imprimeCFe returns, so nothing is published when the driver
				// throws; an exception from Publish itself goes through the catch below.
				Publicacao.messageHub.Publish(new Mensagem(this));
			}
			catch (Exception e)
            {
                Util.Log("Erro em imprimeExtratoVendaSat: " + e.Message);
                Util.AvisaFimImpressao();
				throw e;
			}
			finally
			{				
				Util.AvisaFimImpressao();
			}
		}

		public void imprimeExtratoCancelamentoSat(CFeCanc pCfeCanc, string pQrCodeVenda)
		{
			try
			{
				Util.AvisaInicioImpressao();
				// The QR code of the sale is passed to the driver along with the cancellation.
				this._Impressora.imprimeCFeCanc(pCfeCanc, pQrCodeVenda);
			}
			catch (Exception e)
            {
                Util.Log("Erro em imprimeExtratoCancelamentoSat: " + e.Message);
                Util.AvisaFimImpressao();
				throw e;
			}
			finally
			{
				Util.AvisaFimImpressao();
			}
		}

		public void imprimeTexto(string pTexto)
		{
			try
			{
				Util.AvisaInicioImpressao();
				this._Impressora.imprimeTexto(pTexto);
            }
			catch (Exception e)
            {
				Util.Log("Erro em imprimeTexto: " + e.Message);
				Util.AvisaFimImpressao();
				throw e;
			}
			finally
			{
				Util.AvisaFimImpressao();
			}
		}

		public void imprimeTextoArquivo(string pPathArquivo)
		{
			try
			{
				Util.AvisaInicioImpressao();
				this._Impressora.imprimeTextoArquivo(pPathArquivo);
			}
			catch (Exception e) 
			{
                Util.Log("Erro em imprimeTextoArquivo: " + e.Message);
                Util.AvisaFimImpressao();
				throw e;
			}
			finally
			{
				Util.AvisaFimImpressao();
			}
		}

		public void imprimeCFePorPathXML(string pPath)
		{
			try
			{
				Util.AvisaInicioImpressao();
				this._Impressora.imprimeCFePorPathXML(pPath);
			}
			catch (Exception e) 
			{
				Util.Log("Erro em imprimeCFePorPathXML: " + e.Message);
				Util.AvisaFimImpressao();
				throw e;				
			}
			finally
			{
				Util.AvisaFimImpressao();
			}
		}
			     
    }
}
