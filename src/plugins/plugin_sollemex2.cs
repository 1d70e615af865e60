/*
 * Bridges the program's common NFS-e request objects to one municipal SOAP web service and turns
 * the replies back into the program's own response XML. Each public Beltaro* method follows the
 * same path: convert the common request into the nfse_sollemex types, serialize it with
 * XmlSerializer, sign it if a certificate is given, validate it against nfse_sollemex.xsd, post it
 * through Transmite, and then parse the reply. The service returns its real answer as escaped text
 * inside an outputXML element, so every handler loads the SOAP reply, extracts that text and
 * parses it a second time. The answer the caller gets is either that inner XML as is, or a
 * response string built here from the fields picked out of it. The methods share no instance
 * state, but Transmite changes process-wide ServicePointManager settings on every call.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using nfsetipos;
using System.Web.Services.Protocols;
using nfse_sollemex;
using System.Xml.Schema;
using System.Web.Services;
using nfsecomum;
using System.Net.Security;
using Funcoes;

namespace plugins
{
	/// <summary>
	/// Plugin for the nfse_sollemex service. The version, URL and Beltaro* entry points are called
	/// by the host through IPluginSolucao, and the Converte* and Monta* helpers are called only
	/// from those entry points.
	/// </summary>
	public class plugin_sollemex2 : IPluginSolucao
	{
		#region Constantes

		/// <summary>
		/// Value handed back by Versao, so the host sees this short version code and not the longer
		/// text that is written to the logs.
		/// </summary>
		private const string VERSAONOVA = "13";
		/// <summary>
		/// Written at the start of each Beltaro* log entry so that a log can be tied to the plugin
		/// build that produced it.
		/// </summary>
		private const string VERSAO = "v13 03/09/2024";
		/// <summary>
		/// Target namespace passed to ValidadorXml together with nfse_sollemex.xsd. It must match
		/// the namespace the serialized request types are written in.
		/// </summary>
		private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
		/// <summary>
		/// Header sent in nfseCabecMsg with every SOAP call. It declares data version 2.01, the
		/// same value ConverteEnviarLoteRpsEnvio forces on LoteRps.versao.
		/// </summary>
		private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.01\"><versaoDados>2.01</versaoDados></cabecalho>";
		private const int    AGUABOA   = 5100201;

		#endregion

		#region Plugin

		/// <summary>
		/// Reports VERSAONOVA and not VERSAO, so the host receives only the short code.
		/// </summary>
		public void Versao(ref string versao)
		{ 
			versao = VERSAONOVA;
		}

		/// <summary>
		/// Essa função retorna as URL de Produção e Homologação no WebService  de recepção do Prefeitura.
		/// </summary>
		/// <param name="producao">URL de produção</param>
		/// <param name="homologacao">URL de homologação</param>
		public void RetornaURLs(ref string producao, ref string homologacao)
		{
			// The production endpoint uses https, so Transmite installs the certificate callback
			// and attaches the client certificate for it. The homologation endpoint uses plain
			// http, so neither of those steps runs there.
			producao =    "https://nfse.example/tributario_MUNICIPIO/servlet/anfse_web_service?wsdl";
			homologacao = "http://homologacao.example:8080/tributario_webservice_homologacao/servlet/anfse_web_service?wsdl";
		} 
		#endregion

		#region Métodos Auxiliares

		/// <summary>
		/// Server certificate callback that Transmite installs on ServicePointManager. It logs the
		/// subject and accepts the connection only when the SSL policy reported no errors. Once
		/// installed it stays in force for the whole process, not only for this plugin's requests.
		/// </summary>
		private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			Log.WriteLine("Validando certificado: "+certificate.GetName());
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Métodos do WEBSERVICE da prefeitura para transmissão
		/// </summary>
		public void BeltaroEnviarLoteRps( BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta )
		{
			// The "envioSincrono" setting is looked up per lot CNPJ and trimmed. Only the exact
			// lowercase value "sim" switches to the synchronous operation, so "Sim" or "SIM" still
			// takes the asynchronous path.
			string tratamentoEnviarLote = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "envioSincrono").Trim();

			if (tratamentoEnviarLote == "sim")
			{
				// The synchronous method fills resposta itself, so nothing after this branch runs
				// for it.
				BeltaroEnviarLoteRpsSincrono(envio,url,certificado,1,1,ref resposta);
			}
			else
			{
				Log.WriteLine("plugin_sollemex2 BeltaroEnviarLoteRps "+VERSAO);

				// Builds the nfse_sollemex object tree that mirrors the ABRASF 2.01 layout,
				// including the forced version and the tax and location rules applied in
				// ConverteEnviarLoteRpsEnvio.
				nfse_sollemex.EnviarLoteRpsEnvio orig = ConverteEnviarLoteRpsEnvio(envio);

				// transforma a classe de envio em xml
				Stream myStream = new MemoryStream(512000);

				// Serializes into a memory buffer. 512000 is only the starting capacity; the
				// stream grows if the lot needs more.
				XmlSerializer mySerializer = new XmlSerializer(typeof(nfse_sollemex.EnviarLoteRpsEnvio));
				mySerializer.Serialize( myStream, orig);
				// Rewinds before reading, because after Serialize the position sits at the end and
				// a Read from there would return no bytes.
				myStream.Seek(0, SeekOrigin.Begin);
				byte[] Buffer = new byte[myStream.Length];
				myStream.Read(Buffer,0,(Int32)myStream.Length);
				string xmlEnvio = System.Text.Encoding.UTF8.GetString(Buffer);

				Log.WriteLine("ENVIO convertido\r\n"+xmlEnvio);

				XmlDocument doc = new XmlDocument();
				// Loaded into a DOM because signing and schema validation work on XmlDocument and
				// not on the string.
				doc.LoadXml(xmlEnvio);

				// assina o xml
				if ( certificado != null )
				{
					Log.WriteLine("certificado versao: "+certificado.Version);
					Log.WriteLine("certificado expira: "+certificado.GetExpirationDateString());
					// Each RPS is signed on its InfDeclaracaoPrestacaoServico before the whole
					// LoteRps is signed, so the lot signature is made over a document that already
					// carries the RPS signatures. Without a certificate the lot is sent unsigned.
					AssinadorXml.AssinaXML(certificado, "Rps", "Id","InfDeclaracaoPrestacaoServico", ref doc);
					AssinadorXml.AssinaXML(certificado, "LoteRps", "Id",null, ref doc);
				}

				// Takes the signed text from the DOM, because the signatures exist only in doc and
				// not in the earlier serialized string.
				xmlEnvio = doc.OuterXml;

				Log.WriteLine("ENVIO assinado\r\n"+xmlEnvio);

				// Valida o xml
				ValidadorXml.ValidaXML(NAMESPACE, "nfse_sollemex.xsd", doc);

				string ret = "";

				// The asynchronous call uses its own envelope with a trib prefix and a nested
				// Recepcionarloterpsrequest element. Because of that it is passed to Transmite as
				// pSoap instead of letting Transmite build its default envelope. The header and
				// the data are placed in CDATA so the inner XML is not escaped.
				string xmlSoap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:trib=\"Tributario\"><soapenv:Header/><soapenv:Body><trib:nfse_web_service.RECEPCIONARLOTERPS><trib:Recepcionarloterpsrequest><trib:nfseCabecMsg><![CDATA["+CABECALHO+"]]></trib:nfseCabecMsg><trib:nfseDadosMsg><![CDATA["+xmlEnvio+"]]></trib:nfseDadosMsg></trib:Recepcionarloterpsrequest></trib:nfse_web_service.RECEPCIONARLOTERPS></soapenv:Body></soapenv:Envelope>" ;

				// Since xmlSoap is supplied, Transmite uses only the operation name from these
				// arguments, to build the SOAPAction header.
				ret = Transmite(url, certificado, "RECEPCIONARLOTERPS", "Recepcionarloterpssincronorequest", xmlEnvio, xmlSoap);

				Log.WriteLine("RESPOSTA_Transmite \r\n"+ret);

				// Renames a synchronous-style root element in the raw reply to
				// EnviarLoteRpsResposta, so callers always see the asynchronous response name
				// whichever element the service chose.
				ret = ret.Replace( "EnviarLoteRpsSincronoResposta", "EnviarLoteRpsResposta" );

				doc = new XmlDocument();
				doc.LoadXml(ret);

				// The service's answer is escaped text inside outputXML. If that element is
				// missing, resposta is left as the caller passed it.
				XmlNodeList arrayMsgRetorno = doc.GetElementsByTagName("outputXML", "*");

				if ( arrayMsgRetorno != null && arrayMsgRetorno.Count > 0)
				{
					// InnerText unescapes the embedded response, so it can be parsed as XML a
					// second time.
					string retorno = arrayMsgRetorno[0].InnerText;

					XmlDocument docRetorno = new XmlDocument();
					docRetorno.LoadXml(retorno);

					XmlNodeList arrayNumeroLote      = docRetorno.GetElementsByTagName("NumeroLote","*");
					XmlNodeList arrayDataRecebimento = docRetorno.GetElementsByTagName("DataRecebimento","*");
					XmlNodeList arrayProtocolo       = docRetorno.GetElementsByTagName("Protocolo","*");
					XmlNodeList arrayAlertasRetorno  = docRetorno.GetElementsByTagName("ListaMensagemRetorno","*"); 

					if (arrayAlertasRetorno != null && arrayAlertasRetorno.Count > 0)
					{
						Log.WriteLine("ListaMensagemRetorno encontrado");

						// A reply can carry both a protocol and messages. In that case the
						// NumeroLote, DataRecebimento and Protocolo elements are cut out by exact
						// string matches, so only the messages reach the caller. A prefixed or
						// attributed tag would not match and would stay in the text.
						if (arrayProtocolo != null && arrayProtocolo.Count > 0)
						{
							// This assumes NumeroLote and DataRecebimento are present whenever
							// Protocolo is, because their first items are read without a count
							// check.
							resposta = retorno               .Replace("<NumeroLote>"+arrayNumeroLote[0].InnerText+"</NumeroLote>","")
								.Replace("<DataRecebimento>"+arrayDataRecebimento[0].InnerText+"</DataRecebimento>","")
								.Replace("<Protocolo>"+arrayProtocolo[0].InnerText+"</Protocolo>","");
						}
						else
							resposta = retorno;
					}
					else
					{
						// With no messages, a clean reply is rebuilt from just the lot number, the
						// receipt date and the protocol, and everything else the service sent is
						// dropped.
						if (arrayProtocolo != null && arrayProtocolo.Count > 0)
						{
							// The receipt date is passed through as the service wrote it, unlike
							// the synchronous path, which reformats it.
							resposta =   "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" 
								+ arrayNumeroLote[0].InnerText 
								+"</NumeroLote><DataRecebimento>" 
								+ arrayDataRecebimento[0].InnerText 
								+ "</DataRecebimento><Protocolo>"
								+ arrayProtocolo[0].InnerText 
								+ "</Protocolo></EnviarLoteRpsResposta>";
						}
						else
							resposta = retorno;
					}
				}
			}
		}

		/// <summary>
		/// Synchronous sending of a lot, used directly or through BeltaroEnviarLoteRps when
		/// "envioSincrono" is "sim". It always ends with resposta in EnviarLoteRpsResposta form:
		/// either a protocol or a ListaMensagemRetorno, including an E99 entry for failures inside
		/// the parsing block.
		/// </summary>
		public void BeltaroEnviarLoteRpsSincrono( BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta )
		{
			Log.WriteLine("plugin_sollemex2 BeltaroEnviarLoteRpsSincrono "+VERSAO);

			nfse_sollemex.EnviarLoteRpsEnvio orig = ConverteEnviarLoteRpsEnvio(envio);

			// transforma a classe de envio em xml

			Stream myStream = new MemoryStream(512000);

			XmlSerializer mySerializer = new XmlSerializer(typeof(nfse_sollemex.EnviarLoteRpsEnvio));

			mySerializer.Serialize( myStream, orig);
			myStream.Seek(0, SeekOrigin.Begin);
			byte[] Buffer = new byte[myStream.Length];
			myStream.Read(Buffer,0,(Int32)myStream.Length);
			// The same serialized lot is renamed to the synchronous root element by a plain text
			// replace. Every occurrence is replaced, which covers both the opening and the closing
			// tag. This happens before signing, so the signatures are made over the renamed
			// document.
			string xmlEnvio = System.Text.Encoding.UTF8.GetString(Buffer).Replace("EnviarLoteRpsEnvio","EnviarLoteRpsSincronoEnvio");

			Log.WriteLine("ENVIO convertido\r\n"+xmlEnvio);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlEnvio);

			// assina o xml
			if ( certificado != null )
			{
				// The RPS entries are signed before the lot, the same order used in the
				// asynchronous path.
				AssinadorXml.AssinaXML(certificado, "Rps", "Id","InfDeclaracaoPrestacaoServico", ref doc);
				AssinadorXml.AssinaXML(certificado, "LoteRps", "Id",null, ref doc);
			}

			// The signed DOM becomes the payload. Validation below runs on that same DOM, which
			// carries the renamed root.
			xmlEnvio = doc.OuterXml;

			Log.WriteLine("ENVIO assinado\r\n"+xmlEnvio);

			// Valida o xml
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_sollemex.xsd", doc);

			string ret = "";
			// No pSoap is given here, so Transmite builds its default envelope around xmlEnvio
			// using the synchronous operation and request names.
			ret = Transmite(url,certificado,"RECEPCIONARLOTERPSSINCRONO","Recepcionarloterpssincronorequest",xmlEnvio);

			Log.WriteLine("RESPOSTA_Transmite \r\n"+ret);

			doc.LoadXml(ret);

			// When outputXML is present its unescaped text replaces ret. Otherwise the SOAP reply
			// itself is parsed below.
			XmlNodeList arrayJaGerado = doc.GetElementsByTagName("outputXML", "*");

			if ( arrayJaGerado != null && arrayJaGerado.Count > 0)
			{
				ret = arrayJaGerado[0].InnerText;
			}

			// This parse sits outside the try block, so a reply that is not well-formed XML throws
			// to the caller instead of producing the E99 response.
			doc.LoadXml(ret);
			XmlDocument rtDoc              = new XmlDocument();
			XmlNodeList resultado          = null;
			XmlNodeList resultadoNumeroLote= null;
			XmlNodeList resultadoDataRecebimento        = null;
			XmlNodeList MensagemRetornoArray= null;
			XmlNodeList CodigoArray = null;
			XmlNodeList MensagemArray = null;

			try
			{
				rtDoc.LoadXml(ret);
				resultado                = rtDoc.GetElementsByTagName("Protocolo","*");
				resultadoNumeroLote      = rtDoc.GetElementsByTagName("NumeroLote","*");
				resultadoDataRecebimento = rtDoc.GetElementsByTagName("DataRecebimento","*");
				MensagemRetornoArray = rtDoc.GetElementsByTagName("MensagemRetorno","*");
				CodigoArray = rtDoc.GetElementsByTagName("Codigo","*");
				MensagemArray = rtDoc.GetElementsByTagName("Mensagem","*");

				// The current local time is the fallback receipt date when the service sends no
				// DataRecebimento.
				DateTime dataReb = DateTime.Now;
				if ( resultadoDataRecebimento != null && resultadoDataRecebimento.Count > 0 )
				{
					dataReb=Convert.ToDateTime(resultadoDataRecebimento[0].InnerText);
					Log.WriteLine("dataReb:"+dataReb);
				}

				// A protocol in the reply means the lot was accepted. The reply is then reduced to
				// the lot number, the receipt date and the protocol under the ABRASF namespace.
				if ( resultado != null && resultado.Count > 0 )
				{
					// The custom format keeps the literal T between date and time and drops any
					// sub-second part or offset the service sent. This read assumes NumeroLote is
					// present whenever Protocolo is.
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>"+resultadoNumeroLote[0].InnerText+"</NumeroLote><DataRecebimento>"+dataReb.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ","T")+"</DataRecebimento><Protocolo>"+resultado[0].InnerText+ "</Protocolo></EnviarLoteRpsResposta>" ;
				}
				else
				{
					string xmlResultado = "";

					// With no protocol, each MensagemRetorno node becomes one normalized entry.
					// Blank fields are replaced by the defaults in montaMensagemRetorno, and no
					// nodes at all gives an empty list.
					montaMensagemRetorno(MensagemRetornoArray, out xmlResultado);

					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"+xmlResultado+ "</ListaMensagemRetorno></EnviarLoteRpsResposta>" ;
				}
			}
			catch(Exception ex)
			{
				// Any failure while reading the reply, such as an unparseable DataRecebimento,
				// becomes one E99 message. The exception text goes in Correcao, so the caller
				// always gets a well-formed response.
				Log.WriteLine("Nota com erro 2: catch: "+ex.Message);
				resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>"+ex.Message+"</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>" ;
			}
		}

		/// <summary>
		/// Maps a typed synchronous reply onto the program's ConsultarLoteRpsResposta, choosing
		/// Situacao from the runtime type of orig.Item. It expects orig.Item to be set, because
		/// GetType is called on it directly.
		/// </summary>
		private nfsetipos.ConsultarLoteRpsResposta ConverteEnviarLoteRpsSincronoResposta( nfse_sollemex.EnviarLoteRpsSincronoResposta orig ,string resp )
		{
			nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

			// Both kinds of message list, plain and per-RPS, map to Situacao 3 with their messages
			// copied over.
			if ( orig.Item.GetType() == typeof(nfse_sollemex.ListaMensagemRetorno) )
			{
				dest.Situacao = 3;
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_sollemex.ListaMensagemRetorno)orig.Item,(nfsetipos.ListaMensagemRetorno)dest.Item);
			}
			else
			{
				if ( orig.Item.GetType() == typeof(nfse_sollemex.ListaMensagemRetornoLote) )
				{
					dest.Situacao = 3;
					dest.Item = new nfsetipos.ListaMensagemRetornoLote();
					ConverteListaMensagemRetornoLote((nfse_sollemex.ListaMensagemRetornoLote)orig.Item,(nfsetipos.ListaMensagemRetornoLote)dest.Item);
				}
				else
				{
					if ( orig.Item.GetType() == typeof(nfse_sollemex.EnviarLoteRpsSincronoRespostaListaNfse) )
					{
						dest.Situacao = 4;
						dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
						nfsetipos.tcCompNfse[] ListaNfse = new nfsetipos.tcCompNfse[1];
						ListaNfse[0] = new nfsetipos.tcCompNfse();

						ListaNfse[0].Nfse = new nfsetipos.tcNfse();
						ListaNfse[0].Nfse.versao = "2.00";
						ListaNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
					}
				}
			}
			return dest;
		}


		/// <summary>
		/// Looks up a lot by protocol. It answers with a ConsultarLoteRpsResposta that always
		/// carries a Situacao: either messages or a one-note ListaNfse built from the service's
		/// reply.
		/// </summary>
		public void BeltaroConsultarLoteRps( BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta )
		{
			Log.WriteLine("plugin_sollemex2 BeltaroConsultarLoteRps "+VERSAO);

			// Only the provider identity and the protocol are carried over. The query is not
			// signed, only validated before it is sent.
			nfse_sollemex.ConsultarLoteRpsEnvio orig = ConverteConsultarLoteRpsEnvio( envio );

			// transforma a classe de envio em xml
			Stream myStream = new MemoryStream(512000);

			XmlSerializer mySerializer = new XmlSerializer(typeof(nfse_sollemex.ConsultarLoteRpsEnvio));

			mySerializer.Serialize( myStream, orig);
			myStream.Seek(0, SeekOrigin.Begin);
			byte[] Buffer = new byte[myStream.Length];
			myStream.Read(Buffer,0,(Int32)myStream.Length);
			string xmlEnvio = System.Text.Encoding.UTF8.GetString(Buffer);

			Log.WriteLine("ENVIO convertido\r\n"+xmlEnvio);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlEnvio);

			// Valida o xml
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_sollemex.xsd", doc);

			string ret = "";
			// Default envelope built by Transmite for the CONSULTARLOTERPS operation.
			ret = Transmite(url,certificado,"CONSULTARLOTERPS","Consultarloterpsrequest",xmlEnvio);

			Log.WriteLine("RESPOSTA_Transmite \r\n"+ret);

			doc = new XmlDocument();
			doc.LoadXml(ret);

			// With no outputXML in the reply, resposta keeps the caller's value.
			XmlNodeList arrayJaGerado = doc.GetElementsByTagName("outputXML", "*");

			if ( arrayJaGerado != null && arrayJaGerado.Count > 0)
			{
				string retorno = arrayJaGerado[0].InnerText;
				// Situacao defaults to "3" whenever messages come back, and becomes "2" when the
				// raw answer contains the text E178 anywhere, in any element.
				string situacao = "3";

				XmlDocument xmlRetorno = new XmlDocument();
				xmlRetorno.LoadXml(retorno);

				// A plain substring test, so E178 inside a message text or a longer code also
				// switches the state.
				if ( retorno.Contains( "E178" ) )
				{
					situacao = "2";
				}

				XmlNodeList ListaMensagemRetorno = xmlRetorno.GetElementsByTagName("ListaMensagemRetorno","*");

				if ( ListaMensagemRetorno != null && ListaMensagemRetorno.Count > 0 )
				{
					Log.WriteLine("ListaMensagemRetorno encontrado");

					// When the service sent messages without a Situacao, the state is spliced in
					// by text just before the list. This only works when the list tag appears
					// exactly as "<ListaMensagemRetorno>", with no prefix and no attributes.
					if ( !retorno.Contains( "<Situacao>" ) )
					{
						resposta = retorno.Replace( "<ListaMensagemRetorno>","<Situacao>"+situacao+"</Situacao>\r\n<ListaMensagemRetorno>");
					}
					else
					{
						// A Situacao already in the reply wins, except when E178 forced "2". The
						// first Situacao element in document order is the one used.
						if ( situacao != "2" )
						{
							XmlNodeList SituacaoArray = xmlRetorno.GetElementsByTagName("Situacao","*");
							situacao = SituacaoArray[0].InnerText;
						}

						resposta = retorno;
						XmlNodeList resultado = xmlRetorno.GetElementsByTagName("MensagemRetorno","*");

						string MensagemRetornoResp = "";
						// Each message is rebuilt from its first two child nodes taken as Codigo
						// and Mensagem, by position and not by name, and Correcao is dropped. A
						// node with fewer than two children throws here.
						if ( resultado.Count > 0 )
						{
							foreach ( XmlNode err in resultado )
							{
								MensagemRetornoResp += "<MensagemRetorno><Codigo>"
									+err.ChildNodes.Item(0).InnerText
									+"</Codigo><Mensagem>"
									+err.ChildNodes.Item(1).InnerText
									+"</Mensagem></MensagemRetorno>";
							}
						}
						else
						{
							// A Situacao reply with a list but no MensagemRetorno entries still
							// gets one E99 entry, so the caller never receives an empty list.
							MensagemRetornoResp += "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>ERRO: retorno da prefeitura vazio</Mensagem></MensagemRetorno>";
						}

						// Rebuilt from scratch, so anything else the service put in the reply is
						// dropped.
						resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>"+situacao+"</Situacao><ListaMensagemRetorno>"+MensagemRetornoResp+"</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
					}
				}
				else
				{
					// No messages is taken as success: state 4 and a single CompNfse built from
					// the reply. The provider CNPJ picks how the note number is normalized.
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao>"+"<ListaNfse>"+MontaCompNfse(retorno,envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item)+ "</ListaNfse></ConsultarLoteRpsResposta>" ;
				}
			}
		}

		/// <summary>
		/// Looks up the NFS-e issued for one RPS. Messages are passed through exactly as the
		/// service sent them; otherwise a single CompNfse is wrapped directly in
		/// ConsultarNfseRpsResposta, with no ListaNfse around it.
		/// </summary>
		public void BeltaroConsultarNfseRps( BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta )
		{
			Log.WriteLine("plugin_sollemex2 BeltaroConsultarNfseRps "+VERSAO);

			nfse_sollemex.ConsultarNfseRpsEnvio orig = ConverteConsultarNfseRpsEnvio( envio );

			// transforma a classe de envio em xml
			Stream myStream = new MemoryStream(512000);

			XmlSerializer mySerializer = new XmlSerializer(typeof(nfse_sollemex.ConsultarNfseRpsEnvio));

			mySerializer.Serialize( myStream, orig);
			myStream.Seek(0, SeekOrigin.Begin);
			byte[] Buffer = new byte[myStream.Length];
			myStream.Read(Buffer,0,(Int32)myStream.Length);
			string xmlEnvio = System.Text.Encoding.UTF8.GetString(Buffer);

			Log.WriteLine("ENVIO convertido\r\n"+xmlEnvio);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlEnvio);

			// Valida o xml
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_sollemex.xsd", doc);

			string ret = "";
			ret = Transmite(url,certificado,"CONSULTARNFSEPORRPS","Consultarnfseporrpsrequest",xmlEnvio);

			Log.WriteLine("RESPOSTA_Transmite \r\n"+ret);

			doc = new XmlDocument();
			doc.LoadXml(ret);

			XmlNodeList arrayJaGerado = doc.GetElementsByTagName("outputXML", "*");

			if ( arrayJaGerado != null && arrayJaGerado.Count > 0)
			{
				string retorno = arrayJaGerado[0].InnerText;

				XmlDocument xmlRetorno = new XmlDocument();
				xmlRetorno.LoadXml(retorno);

				XmlNodeList ListaMensagemRetorno = xmlRetorno.GetElementsByTagName("ListaMensagemRetorno","*");

				if ( ListaMensagemRetorno != null && ListaMensagemRetorno.Count > 0 )
				{
					Log.WriteLine("ListaMensagemRetorno encontrado");

					// Unlike the lot query, no Situacao is added and the messages are not rebuilt.
					resposta = retorno;
				}
				else
				{
					// The RPS number sent was normalized by retornaNumeroNfse, while the number
					// returned here follows the per-CNPJ rule in MontaCompNfse.
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"+MontaCompNfse(retorno,envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item)+ "</ConsultarNfseRpsResposta>" ;
				}
			}
		}

		/// <summary>
		/// Looks up notes by number range through the CONSULTARNFSEFAIXA operation. Message replies
		/// are passed through as is; otherwise the reply is reduced to one CompNfse inside
		/// ListaNfse.
		/// </summary>
		public void BeltaroConsultarNfse( BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta )
		{
			Log.WriteLine("plugin_sollemex2 BeltaroConsultarNfse "+VERSAO);

			// Provider, range bounds and page are copied as they come, with no normalizing of the
			// note numbers, unlike the by-RPS query.
			nfse_sollemex.ConsultarNfseFaixaEnvio orig = ConverteConsultarNfseEnvio(envio);

			// transforma a classe de envio em xml
			Stream myStream = new MemoryStream(512000);

			XmlSerializer mySerializer = new XmlSerializer(typeof(nfse_sollemex.ConsultarNfseFaixaEnvio));

			mySerializer.Serialize( myStream, orig);
			myStream.Seek(0, SeekOrigin.Begin);
			byte[] Buffer = new byte[myStream.Length];
			myStream.Read(Buffer,0,(Int32)myStream.Length);
			string xmlEnvio = System.Text.Encoding.UTF8.GetString(Buffer);

			Log.WriteLine("ENVIO convertido\r\n"+xmlEnvio);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlEnvio);

			// Valida o xml
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_sollemex.xsd", doc);

			string ret = "";
			// Default envelope with the range operation and its request element name.
			ret = Transmite(url,certificado,"CONSULTARNFSEFAIXA","Consultarnfseporfaixarequest",xmlEnvio);

			Log.WriteLine("RESPOSTA_Transmite \r\n"+ret);

			doc = new XmlDocument();
			doc.LoadXml(ret);

			XmlNodeList arrayJaGerado = doc.GetElementsByTagName("outputXML", "*");

			if ( arrayJaGerado != null && arrayJaGerado.Count > 0)
			{
				string retorno = arrayJaGerado[0].InnerText;

				XmlDocument xmlRetorno = new XmlDocument();
				xmlRetorno.LoadXml(retorno);

				XmlNodeList ListaMensagemRetorno = xmlRetorno.GetElementsByTagName("ListaMensagemRetorno","*");

				if ( ListaMensagemRetorno != null && ListaMensagemRetorno.Count > 0 )
				{
					Log.WriteLine("ListaMensagemRetorno encontrado");

					resposta = retorno;
				}
				else
				{
					// Only one CompNfse is built, from the first matching elements of the reply,
					// even when the range covers several notes.
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>"+MontaCompNfse(retorno,envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item)+ "</ListaNfse></ConsultarNfseFaixaResposta>" ;
				}
			}
		}

		/// <summary>
		/// Cancels a note. Signed requests go to CANCELARNFSE, and the answer is either the
		/// service's messages rebuilt in a fixed shape or a confirmation made up locally by
		/// MontaRetCancelamento.
		/// </summary>
		public void BeltaroCancelarNfse( BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta )
		{
			Log.WriteLine("plugin_sollemex2 BeltaroCancelarNfse "+VERSAO);

			nfse_sollemex.CancelarNfseEnvio orig = ConverteCancelarNfseEnvio( envio );

			// transforma a classe de envio em xml
			Stream myStream = new MemoryStream(512000);

			XmlSerializer mySerializer = new XmlSerializer(typeof(nfse_sollemex.CancelarNfseEnvio));

			mySerializer.Serialize( myStream, orig);
			myStream.Seek(0, SeekOrigin.Begin);
			byte[] Buffer = new byte[myStream.Length];
			myStream.Read(Buffer,0,(Int32)myStream.Length);
			string xmlEnvio = System.Text.Encoding.UTF8.GetString(Buffer);

			Log.WriteLine("ENVIO convertido\r\n"+xmlEnvio);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlEnvio);

			// assina o xml
			if ( certificado != null )
			{
				// Only InfPedidoCancelamento is signed. Without a certificate, xmlEnvio stays the
				// unsigned serialization.
				AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id",null, ref doc);
				xmlEnvio = doc.OuterXml;
			}

			Log.WriteLine("ENVIO assinado\r\n"+xmlEnvio);

			// Valida o xml
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_sollemex.xsd", doc);

			string ret = "";
			// Default envelope with CANCELARNFSE as the operation.
			ret = Transmite(url,certificado,"CANCELARNFSE","Cancelarnfserequest",xmlEnvio);

			Log.WriteLine("RESPOSTA_Transmite \r\n"+ret);

			doc = new XmlDocument();
			doc.LoadXml(ret);

			XmlNodeList arrayJaGerado = doc.GetElementsByTagName("outputXML", "*");

			if ( arrayJaGerado != null && arrayJaGerado.Count > 0)
			{
				resposta = arrayJaGerado[0].InnerText;

				// Decided by a substring test on the unescaped reply, not by parsing, so the text
				// ListaMensagemRetorno anywhere in it counts.
				if ( resposta.Contains( "ListaMensagemRetorno" ) )
				{
					doc.LoadXml(resposta);
					XmlNodeList resultado = doc.GetElementsByTagName("MensagemRetorno","*");
					string MensagemRetornoResp = "";
					// Codigo and Mensagem are read from the first two children by position, and a
					// missing third child gives an empty Correcao instead of an error.
					foreach ( XmlNode err in resultado )
					{
						MensagemRetornoResp += "<MensagemRetorno><Codigo>"
							+err.ChildNodes.Item(0).InnerText
							+"</Codigo><Mensagem>"
							+err.ChildNodes.Item(1).InnerText
							+"</Mensagem><Correcao>"
							+(err.ChildNodes.Item(2) != null ? err.ChildNodes.Item(2).InnerText : "")
							+"</Correcao></MensagemRetorno>";
					}
					// This reply omits the XML declaration and the xsi and xsd namespaces that the
					// success reply carries.
					resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
						+MensagemRetornoResp
						+ "</ListaMensagemRetorno></CancelarNfseResposta>" ;
				}
				else
				{
					// On success the service's content is not used: the confirmation is built from
					// the request fields and the local clock.
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"+MontaRetCancelamento(resposta,envio)+"</CancelarNfseResposta>";
				}
			}
		}

		#endregion

		#region Conversões

		/// <summary>
		/// Envio do Lote do RPS.
		/// </summary>
		public nfse_sollemex.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio( BeltaroEnviarLoteRpsEnvio orig )
		{
			// Value from the "NaoIdentificaTomador" setting for the lot CNPJ. It is used as the
			// taker's RazaoSocial whenever the source has none.
			string tratamentoTomador = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item , "NaoIdentificaTomador");
			nfse_sollemex.EnviarLoteRpsEnvio dest = new nfse_sollemex.EnviarLoteRpsEnvio();

			dest.LoteRps 					= new nfse_sollemex.tcLoteRps();
			dest.LoteRps.Id					= orig.EnviarLoteRpsEnvio.LoteRps.Id;
			dest.LoteRps.versao				= orig.EnviarLoteRpsEnvio.LoteRps.versao;
			// The version read from the source is overwritten right away: every lot goes out as
			// 2.01, matching CABECALHO.
			dest.LoteRps.versao				= "2.01";
			dest.LoteRps.NumeroLote			= orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
			dest.LoteRps.CpfCnpj			= new nfse_sollemex.tcCpfCnpj();
			dest.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sollemex.ItemChoiceType.Cnpj : nfse_sollemex.ItemChoiceType.Cpf;
			dest.LoteRps.CpfCnpj.Item		= orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
			dest.LoteRps.InscricaoMunicipal	= orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
			dest.LoteRps.QuantidadeRps		= orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
			// The array is sized by QuantidadeRps, and the loop reads the source ListaRps by the
			// same index. QuantidadeRps must therefore not exceed the real number of source RPS,
			// or the loop throws IndexOutOfRangeException.
			dest.LoteRps.ListaRps			= new nfse_sollemex.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

			for ( int i = 0; i < dest.LoteRps.QuantidadeRps; i++ )
			{
				dest.LoteRps.ListaRps[i] = new nfse_sollemex.tcDeclaracaoPrestacaoServico();
				dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_sollemex.tcInfDeclaracaoPrestacaoServico();
				nfse_sollemex.tcInfDeclaracaoPrestacaoServico   dest_idps = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
				// dest_idps and orig_idps are the same RPS on each side; the short aliases below
				// only keep the field copies readable.
				nfsetipos.tcInfDeclaracaoPrestacaoServico     orig_idps = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
				dest_idps.Rps 			= new nfse_sollemex.tcInfRps();
				nfse_sollemex.tcInfRps               dest_rps = dest_idps.Rps;
				nfsetipos.tcInfRps                 orig_rps = orig_idps.Rps;
				dest_idps.Competencia	= orig_idps.Competencia;
				dest_idps.Servico		= new nfse_sollemex.tcDadosServico();
				nfse_sollemex.tcDadosServico         dest_serv = dest_idps.Servico;
				nfsetipos.tcDadosServico 		   orig_serv = orig_idps.Servico;

				dest_rps.Id					= orig_rps.Id;
				dest_rps.IdentificacaoRps	= new nfse_sollemex.tcIdentificacaoRps();
				dest_rps.IdentificacaoRps.Numero	= orig_rps.IdentificacaoRps.Numero;
				dest_rps.IdentificacaoRps.Serie		= orig_rps.IdentificacaoRps.Serie;
				dest_rps.IdentificacaoRps.Tipo		= orig_rps.IdentificacaoRps.Tipo;
				dest_rps.DataEmissao		= orig_rps.DataEmissao;
				dest_rps.Status				= orig_rps.Status;
				// Substitution data is never sent, whatever the source holds.
				dest_rps.RpsSubstituido		= null;

				dest_idps.RegimeEspecialTributacaoSpecified = orig_idps.RegimeEspecialTributacaoSpecified;
				dest_idps.RegimeEspecialTributacao = orig_idps.RegimeEspecialTributacao;

				dest_idps.OptanteSimplesNacional = orig_idps.OptanteSimplesNacional;
				dest_idps.IncentivoFiscal		 = orig_idps.IncentivoFiscal;

				dest_serv.Valores						= new nfse_sollemex.tcValoresDeclaracaoServico();
				nfse_sollemex.tcValoresDeclaracaoServico   	 dest_valores = dest_serv.Valores;
				nfsetipos.tcValoresDeclaracaoServico 		 orig_valores = orig_serv.Valores;

				// Each amount goes through ToString("N2") and back to decimal, which rounds it to
				// two places. For example 1234.567 becomes "1,234.57" and then 1234.57; with a
				// culture that uses comma decimals the text is "1.234,57" and reads back the same,
				// because both steps use the current culture.
				dest_valores.ValorServicos					= Convert.ToDecimal(orig_valores.ValorServicos.ToString("N2"));
				dest_valores.ValorDeducoes					= Convert.ToDecimal(orig_valores.ValorDeducoes.ToString("N2"));
				dest_valores.ValorDeducoesSpecified			= orig_valores.ValorDeducoesSpecified;
				dest_valores.ValorPis						= Convert.ToDecimal(orig_valores.ValorPis.ToString("N2"));
				dest_valores.ValorPisSpecified				= orig_valores.ValorPisSpecified;
				dest_valores.ValorCofins					= Convert.ToDecimal(orig_valores.ValorCofins.ToString("N2"));
				dest_valores.ValorCofinsSpecified			= orig_valores.ValorCofinsSpecified;
				dest_valores.ValorInss						= Convert.ToDecimal(orig_valores.ValorInss.ToString("N2"));
				dest_valores.ValorInssSpecified				= orig_valores.ValorInssSpecified;
				dest_valores.ValorIr						= Convert.ToDecimal(orig_valores.ValorIr.ToString("N2"));
				dest_valores.ValorIrSpecified				= orig_valores.ValorIrSpecified;
				dest_valores.ValorCsll						= Convert.ToDecimal(orig_valores.ValorCsll.ToString("N2"));
				dest_valores.ValorCsllSpecified				= orig_valores.ValorCsllSpecified;
				dest_valores.OutrasRetencoes				= Convert.ToDecimal(orig_valores.OutrasRetencoes.ToString("N2"));
				dest_valores.OutrasRetencoesSpecified		= orig_valores.OutrasRetencoesSpecified;
				dest_valores.ValorIss						= Convert.ToDecimal(orig_valores.ValorIss.ToString("N2"));
				dest_valores.ValorIssSpecified				= orig_valores.ValorIssSpecified;
				dest_valores.Aliquota						= Convert.ToDecimal(orig_valores.Aliquota.ToString("N2"));
				dest_valores.AliquotaSpecified				= orig_valores.AliquotaSpecified;
				// Aliquota and ValorIss are suppressed by default whatever the source flags say.
				// They come back only when the service municipality differs from the provider's,
				// further down.
				dest_valores.AliquotaSpecified				= false;
				dest_valores.ValorIssSpecified				= false;
				dest_valores.DescontoIncondicionado			= Convert.ToDecimal(orig_valores.DescontoIncondicionado.ToString("N2"));
				dest_valores.DescontoIncondicionadoSpecified= orig_valores.DescontoIncondicionadoSpecified;
				dest_valores.DescontoCondicionado			= Convert.ToDecimal(orig_valores.DescontoCondicionado.ToString("N2"));
				dest_valores.DescontoCondicionadoSpecified	= orig_valores.DescontoCondicionadoSpecified;

				dest_serv.IssRetido					= orig_serv.IssRetido;

				// A retained ISS (IssRetido 1) always names responsible 1 and sets the Specified
				// flag, so the element is serialized. Any other value leaves ResponsavelRetencao
				// out.
				if ( dest_serv.IssRetido == 1 )
				{
					dest_serv.ResponsavelRetencao = 1;
					dest_serv.ResponsavelRetencaoSpecified = true;
				}

				dest_serv.ItemListaServico			= orig_serv.ItemListaServico;
				dest_serv.CodigoCnaeSpecified		= orig_serv.CodigoCnaeSpecified;
				dest_serv.CodigoCnae				= orig_serv.CodigoCnae;
				dest_serv.CodigoTributacaoMunicipio	= orig_serv.CodigoTributacaoMunicipio;
				dest_serv.Discriminacao				= orig_serv.Discriminacao;
				dest_serv.CodigoMunicipio			= orig_serv.CodigoMunicipio;

				// Compared with the provider address in ComplementoLote. For example, a provider
				// in municipality A billing a service in A sends no Aliquota or ValorIss, while a
				// service in B sends both.
				if ( dest_serv.CodigoMunicipio != orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio )
				{
					dest_valores.AliquotaSpecified		= true;
					dest_valores.ValorIssSpecified		= true;
				}

				dest_serv.ExigibilidadeISS		= orig_serv.ExigibilidadeISS;
				// MunicipioIncidencia is written only for ExigibilidadeISS 1, 6 or 7, and then it
				// copies the service municipality. Every other value omits the element.
				dest_serv.MunicipioIncidenciaSpecified		= false;
				if ( orig_serv.ExigibilidadeISS == 1 
					|| orig_serv.ExigibilidadeISS == 6
					|| orig_serv.ExigibilidadeISS == 7
				)
				{
					dest_serv.MunicipioIncidenciaSpecified		= true;
					dest_serv.MunicipioIncidencia				= orig_serv.CodigoMunicipio;
				}

				dest_serv.NumeroProcesso		= orig_serv.NumeroProcesso;

				dest_idps.Prestador	= new nfse_sollemex.tcIdentificacaoPrestador();
				dest_idps.Prestador.CpfCnpj	= new nfse_sollemex.tcCpfCnpj();
				dest_idps.Prestador.CpfCnpj.ItemElementName = orig_idps.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sollemex.ItemChoiceType.Cnpj : nfse_sollemex.ItemChoiceType.Cpf;
				dest_idps.Prestador.CpfCnpj.Item				= orig_idps.Prestador.CpfCnpj.Item;
				dest_idps.Prestador.InscricaoMunicipal			= orig_idps.Prestador.InscricaoMunicipal;

				dest_idps.Tomador	= new nfse_sollemex.tcDadosTomador();
				nfse_sollemex.tcDadosTomador   	 dest_tomador = dest_idps.Tomador;
				nfsetipos.tcDadosTomador 		 orig_tomador = new nfsetipos.tcDadosTomador();

				if ( orig_idps != null && orig_idps.Tomador != null )
					orig_tomador	= orig_idps.Tomador;

				if ( orig_tomador.IdentificacaoTomador != null )
				{
					dest_tomador.IdentificacaoTomador =  new nfse_sollemex.tcIdentificacaoTomador();
					if ( orig_tomador.IdentificacaoTomador.CpfCnpj != null )
					{
						dest_tomador.IdentificacaoTomador.CpfCnpj = new nfse_sollemex.tcCpfCnpj();
						dest_tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orig_tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sollemex.ItemChoiceType.Cnpj : nfse_sollemex.ItemChoiceType.Cpf;
						dest_tomador.IdentificacaoTomador.CpfCnpj.Item		= orig_tomador.IdentificacaoTomador.CpfCnpj.Item;
					}

					dest_tomador.IdentificacaoTomador.InscricaoMunicipal	= orig_tomador.IdentificacaoTomador.InscricaoMunicipal;

					// Searches every complement entry for one whose RPS number, series and type
					// match this RPS, and takes its non-empty state registration. If several
					// entries match, the last one wins. This lookup runs only when the source has
					// an IdentificacaoTomador.
					for(int k=0;k<orig.ComplementoRps.Length;k++)
					{
						nfsetipos.tcIdentificacaoRps rpsOrig = orig.ComplementoRps[k].IdentificacaoRps;
						if(rpsOrig.Numero.Equals(orig_rps.IdentificacaoRps.Numero) &&
							rpsOrig.Serie.Equals(orig_rps.IdentificacaoRps.Serie)  &&
							rpsOrig.Tipo == orig_rps.IdentificacaoRps.Tipo )
						{
							if(orig.ComplementoRps[k].InscricaoEstadualTomador != null && orig.ComplementoRps[k].InscricaoEstadualTomador != "")
							{
								dest_tomador.IdentificacaoTomador.InscricaoEstadual	= orig.ComplementoRps[k].InscricaoEstadualTomador;
							}
						}
					}
				}

				// Written even when there is no taker at all, so every RPS carries a RazaoSocial,
				// possibly the configured placeholder.
				dest_tomador.RazaoSocial = !string.IsNullOrEmpty(orig_tomador.RazaoSocial) ? orig_tomador.RazaoSocial : tratamentoTomador;

				// For ExigibilidadeISS 4 the service country is always set: the source country
				// when present, otherwise "1058".
				if ( orig_serv.ExigibilidadeISS == 4 )
				{
					if ( orig.ComplementoServicos[i].Servico.CodigoPais != null )
						dest_serv.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
					if ( orig_serv.CodigoPais != null )
						dest_serv.CodigoPais = orig_serv.CodigoPais;
					else
						dest_serv.CodigoPais = "1058";
				}

				// The taker address is copied only when the source has one. Its country depends on
				// the service country set just above.
				if ( orig_tomador.Endereco != null )
				{
					dest_tomador.Endereco =  new nfse_sollemex.tcEndereco();
					dest_tomador.Endereco.Endereco		= orig_tomador.Endereco.Endereco;
					dest_tomador.Endereco.Numero		= orig_tomador.Endereco.Numero;
					dest_tomador.Endereco.Complemento	= orig_tomador.Endereco.Complemento;
					dest_tomador.Endereco.Bairro		= orig_tomador.Endereco.Bairro;
					dest_tomador.Endereco.CodigoMunicipioSpecified	= orig_tomador.Endereco.CodigoMunicipioSpecified;
					dest_tomador.Endereco.CodigoMunicipio	= orig_tomador.Endereco.CodigoMunicipio;
					dest_tomador.Endereco.Uf			= orig_tomador.Endereco.Uf;
					// The taker's own country is copied only when the service country is set and
					// is not "1058". Otherwise the fallback below stores "1058", so the element is
					// never left empty.
					if ( dest_serv.CodigoPais != null && dest_serv.CodigoPais.Trim() != "1058" )
						dest_tomador.Endereco.CodigoPais	= orig_tomador.Endereco.CodigoPais.ToString();
					if ( dest_tomador.Endereco.CodigoPais == null || dest_tomador.Endereco.CodigoPais.Equals("") )
						dest_tomador.Endereco.CodigoPais = "1058";
					dest_tomador.Endereco.Cep			= orig_tomador.Endereco.Cep;
				}

				if ( orig_tomador.Contato != null )
				{
					dest_tomador.Contato =  new nfse_sollemex.tcContato();
					dest_tomador.Contato.Telefone		= orig_tomador.Contato.Telefone;
					dest_tomador.Contato.Email			= orig_tomador.Contato.Email;
				}
				// Intermediary data is never sent.
				dest_idps.Intermediario = null;
			}

			return dest;
		}

		/// <summary>
		/// Only the provider identity and the protocol are needed for a lot query, so the rest of
		/// the source request is ignored.
		/// </summary>
		public nfse_sollemex.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio( BeltaroConsultarLoteRpsEnvio orig ) 
		{
			nfse_sollemex.ConsultarLoteRpsEnvio dest = new nfse_sollemex.ConsultarLoteRpsEnvio();

			dest.Prestador 				= new nfse_sollemex.tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj		= new nfse_sollemex.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName 	= orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sollemex.ItemChoiceType.Cnpj : nfse_sollemex.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item	= orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal	= orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
			dest.Protocolo				= orig.ConsultarLoteRpsEnvio.Protocolo;
			return dest;
		}

		/// <summary>
		/// Copies the provider identity and the RPS key. The RPS number goes through
		/// retornaNumeroNfse, so a long prefixed number is reduced to its integer form before the
		/// query is sent.
		/// </summary>
		public nfse_sollemex.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio( BeltaroConsultarNfseRpsEnvio orig ) 
		{
			nfse_sollemex.ConsultarNfseRpsEnvio dest = new nfse_sollemex.ConsultarNfseRpsEnvio();

			dest.Prestador 				= new nfse_sollemex.tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj		= new nfse_sollemex.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName 	= orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sollemex.ItemChoiceType.Cnpj : nfse_sollemex.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item	= orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal	= orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;

			dest.IdentificacaoRps		= new nfse_sollemex.tcIdentificacaoRps();
			dest.IdentificacaoRps.Numero	= retornaNumeroNfse(orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero);
			dest.IdentificacaoRps.Serie		= orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
			dest.IdentificacaoRps.Tipo		= orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

			return dest;
		}

		/// <summary>
		/// Maps a range query field for field, keeping the prefixed or unprefixed form of the note
		/// numbers as the caller gave them.
		/// </summary>
		public nfse_sollemex.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio( BeltaroConsultarNfseEnvio orig ) 
		{
			nfse_sollemex.ConsultarNfseFaixaEnvio dest = new nfse_sollemex.ConsultarNfseFaixaEnvio();
			dest.Prestador 				= new nfse_sollemex.tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj		= new nfse_sollemex.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName 	= orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sollemex.ItemChoiceType.Cnpj : nfse_sollemex.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item	= orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal	= orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
			dest.Faixa 					= new nfse_sollemex.ConsultarNfseFaixaEnvioFaixa();
			dest.Faixa.NumeroNfseInicial		= orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
			dest.Faixa.NumeroNfseFinal			= orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal; 
			dest.Pagina					= orig.ConsultarNfseFaixaEnvio.Pagina;
			return dest;
		}

		/// <summary>
		/// Copies the cancellation request one field at a time.
		/// </summary>
		public nfse_sollemex.CancelarNfseEnvio ConverteCancelarNfseEnvio( BeltaroCancelarNfseEnvio orig ) 
		{
			nfse_sollemex.CancelarNfseEnvio dest = new nfse_sollemex.CancelarNfseEnvio();

			dest.Pedido 										= new nfse_sollemex.tcPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento 					= new nfse_sollemex.tcInfPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento.Id				= orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;

			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse 				= new nfse_sollemex.tcIdentificacaoNfse();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj 		= new nfse_sollemex.tcCpfCnpj();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName  = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_sollemex.ItemChoiceType.Cnpj : nfse_sollemex.ItemChoiceType.Cpf;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item				= orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal			= orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero						= orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio				= orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamento							= orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
			// Forced true so XmlSerializer always writes CodigoCancelamento, even when it holds
			// the type's default value.
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified					= true;

			return dest;
		}

		/// <summary>
		/// Copies each message's code, text and correction. A null or empty source list leaves
		/// dest.MensagemRetorno untouched instead of setting an empty array.
		/// </summary>
		private void ConverteListaMensagemRetorno( nfse_sollemex.ListaMensagemRetorno orig,nfsetipos.ListaMensagemRetorno dest )
		{
			// Exits before allocating, so callers must not assume dest.MensagemRetorno is non-null
			// afterwards.
			if ( orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0 )
				return;
			dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
			for ( int i = 0; i < orig.MensagemRetorno.Length; i++ )
			{
				dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
				dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
				dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
				dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
			}
		}

		/// <summary>
		/// Builds the message list from raw reply text instead of typed objects. Children are
		/// matched by local name, so their order and namespace prefixes do not matter and a missing
		/// child becomes an empty string. The text must be well-formed XML, or LoadXml throws.
		/// </summary>
		private void ConverteListaMensagemAlertaRetorno( string orig, nfsetipos.ListaMensagemRetorno dest )
		{

			XmlDocument xmlRetorno = new XmlDocument();
			xmlRetorno.LoadXml(orig);

			XmlNodeList MensagemRetorno = xmlRetorno.GetElementsByTagName("MensagemRetorno","*");

			if ( MensagemRetorno != null && MensagemRetorno.Count > 0 )
			{
				XmlNodeList resultado = xmlRetorno.GetElementsByTagName("MensagemRetorno","*");
				Log.WriteLine("MensagemRetorno:"+resultado.Count+"|"+resultado[0].InnerText);
				if ( resultado != null && resultado.Count > 0 )
				{
					dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[resultado.Count];
					for ( int i = 0; i < resultado.Count; i++ )
					{
						XmlNode err = resultado[i];
						Log.WriteLine("erro:"+err.InnerText);
						string cod="", men="", cor="";
						// Other child elements are skipped, and a repeated Codigo, Mensagem or
						// Correcao keeps the last value.
						foreach ( XmlNode retorno in err.ChildNodes )
						{
							if ( retorno.LocalName.Equals( "Codigo" ) ) cod = retorno.InnerText;
							else if ( retorno.LocalName.Equals( "Mensagem" ) ) men = retorno.InnerText;
							else if ( retorno.LocalName.Equals( "Correcao" ) ) cor = retorno.InnerText;
						}
						dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
						dest.MensagemRetorno[i].Codigo = cod;
						dest.MensagemRetorno[i].Mensagem = men;
						dest.MensagemRetorno[i].Correcao = cor;
					}
				}
			}
		}

		/// <summary>
		/// Per-RPS version of the message copy. Each entry keeps the number, series and type of the
		/// RPS it refers to but no Correcao. A null or empty list leaves dest untouched.
		/// </summary>
		private void ConverteListaMensagemRetornoLote( nfse_sollemex.ListaMensagemRetornoLote orig,nfsetipos.ListaMensagemRetornoLote dest )
		{
			if ( orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0 )
				return;
			dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
			for ( int i = 0; i < orig.MensagemRetorno.Length; i++ )
			{
				dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
				dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
				dest.MensagemRetorno[i].IdentificacaoRps.Numero	= orig.MensagemRetorno[i].IdentificacaoRps.Numero;
				dest.MensagemRetorno[i].IdentificacaoRps.Serie	= orig.MensagemRetorno[i].IdentificacaoRps.Serie;
				dest.MensagemRetorno[i].IdentificacaoRps.Tipo	= orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
				dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
				dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
			}
		}

		/// <summary>
		/// Maps a typed service note into the program's tcInfNfse. The header, values, provider
		/// address and issuing body are filled first, and the declaration part only when it is
		/// present.
		/// </summary>
		private void ConverteNfse( nfse_sollemex.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest )
		{
			nfseDest.Id 					= nfseOrig.Id;
			nfseDest.Numero					= nfseOrig.Numero;
			nfseDest.CodigoVerificacao		= nfseOrig.CodigoVerificacao;
			nfseDest.DataEmissao			= Convert.ToDateTime(nfseOrig.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
			nfseDest.DataEmissao			= nfseOrig.DataEmissao;
			nfseDest.NfseSubstituida		= null;
			nfseDest.OutrasInformacoes		= null;

			if ( nfseOrig.ValoresNfse != null )
			{
				nfseDest.ValoresNfse		= new nfsetipos.tcValoresNfse();
				nfseDest.ValoresNfse.BaseCalculo		= nfseOrig.ValoresNfse.BaseCalculo;
				nfseDest.ValoresNfse.BaseCalculoSpecified	= nfseOrig.ValoresNfse.BaseCalculoSpecified;
				nfseDest.ValoresNfse.Aliquota			= nfseOrig.ValoresNfse.Aliquota;
				nfseDest.ValoresNfse.AliquotaSpecified	= nfseOrig.ValoresNfse.AliquotaSpecified;
				nfseDest.ValoresNfse.ValorIss			= nfseOrig.ValoresNfse.ValorIss;
				nfseDest.ValoresNfse.ValorIssSpecified	= nfseOrig.ValoresNfse.ValorIssSpecified;
				nfseDest.ValoresNfse.ValorLiquidoNfse	= nfseOrig.ValoresNfse.ValorLiquidoNfse;
			}

			nfseDest.ValorCredito				= nfseOrig.ValorCredito;
			nfseDest.ValorCreditoSpecified		= nfseOrig.ValorCreditoSpecified;

			// PrestadorServico is checked, but its Endereco is dereferenced without a check, so a
			// provider with no address throws.
			if ( nfseOrig.PrestadorServico != null )
			{
				nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
				nfseDest.EnderecoPrestadorServico.Endereco			= nfseOrig.PrestadorServico.Endereco.Endereco;
				nfseDest.EnderecoPrestadorServico.Numero			= nfseOrig.PrestadorServico.Endereco.Numero;
				nfseDest.EnderecoPrestadorServico.Complemento		= nfseOrig.PrestadorServico.Endereco.Complemento;
				nfseDest.EnderecoPrestadorServico.Bairro			= nfseOrig.PrestadorServico.Endereco.Bairro;
				nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified	= nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
				nfseDest.EnderecoPrestadorServico.CodigoMunicipio	= nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
				nfseDest.EnderecoPrestadorServico.Uf				= nfseOrig.PrestadorServico.Endereco.Uf;
				// The country text is trimmed and parsed with int.Parse, which throws
				// FormatException when it is not all digits. An empty or null value leaves the
				// destination's default.
				if(nfseOrig.PrestadorServico.Endereco.CodigoPais != null && nfseOrig.PrestadorServico.Endereco.CodigoPais != "")
					nfseDest.EnderecoPrestadorServico.CodigoPais	= int.Parse(nfseOrig.PrestadorServico.Endereco.CodigoPais.Trim());
				nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
				nfseDest.EnderecoPrestadorServico.Cep				= nfseOrig.PrestadorServico.Endereco.Cep;
			}

			if ( nfseOrig.OrgaoGerador != null )
			{
				nfseDest.OrgaoGerador				= new nfsetipos.tcIdentificacaoOrgaoGerador();
				nfseDest.OrgaoGerador.CodigoMunicipio		= nfseOrig.OrgaoGerador.CodigoMunicipio;
				nfseDest.OrgaoGerador.Uf					= nfseOrig.OrgaoGerador.Uf;
			}

			// Returning here leaves a note that carries its header and values but no declaration
			// of the service.
			if ( nfseOrig.DeclaracaoPrestacaoServico == null )
				return;

			nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
			nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

			nfsetipos.tcInfDeclaracaoPrestacaoServico		dest_idps = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
			nfse_sollemex.tcInfDeclaracaoPrestacaoServico     orig_idps = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

			dest_idps.Rps 		                               = new nfsetipos.tcInfRps();
			dest_idps.Rps.IdentificacaoRps	                   = new nfsetipos.tcIdentificacaoRps();
			dest_idps.Rps.IdentificacaoRps.Numero	           = orig_idps.Rps.IdentificacaoRps.Numero;
			dest_idps.Rps.IdentificacaoRps.Serie	           = orig_idps.Rps.IdentificacaoRps.Serie;
			dest_idps.Rps.IdentificacaoRps.Tipo		           = orig_idps.Rps.IdentificacaoRps.Tipo;
			// Passing the date through the "yyyy-MM-ddTHH:mm:ss" text drops any fractional seconds
			// and returns a value with unspecified kind.
			dest_idps.Rps.DataEmissao		                   = Convert.ToDateTime(orig_idps.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));   
			// The RPS status is set to 1 for every converted note, whatever the source holds.
			dest_idps.Rps.Status				               = 1;
			dest_idps.Rps.RpsSubstituido		               = null;

			dest_idps.Competencia	= orig_idps.Competencia;
			dest_idps.Competencia	= Convert.ToDateTime(orig_idps.Competencia.ToString("yyyy-MM-ddTHH:mm:ss"));

			if ( orig_idps.Servico != null ) 
			{
				dest_idps.Servico		= new nfsetipos.tcDadosServico();
				nfse_sollemex.tcDadosServico orig_ser = orig_idps.Servico;
				nfsetipos.tcDadosServico   dest_ser = dest_idps.Servico;

				if(orig_ser.Valores != null)
				{
					dest_idps.Servico.Valores								= new nfsetipos.tcValoresDeclaracaoServico();
					nfse_sollemex.tcValoresDeclaracaoServico   orig_valores	= orig_ser.Valores;
					nfsetipos.tcValoresDeclaracaoServico 	 dest_valores	= dest_ser.Valores;

					dest_valores.ValorServicos								= orig_valores.ValorServicos;
					dest_valores.ValorDeducoesSpecified						= orig_valores.ValorDeducoesSpecified;
					dest_valores.ValorDeducoes								= orig_valores.ValorDeducoes;
					dest_valores.ValorPisSpecified							= dest_valores.ValorPisSpecified;
					dest_valores.ValorPis									= dest_valores.ValorPis;
					dest_valores.ValorCofinsSpecified						= dest_valores.ValorCofinsSpecified;
					dest_valores.ValorCofins								= dest_valores.ValorCofins;
					dest_valores.ValorInssSpecified							= dest_valores.ValorInssSpecified;
					dest_valores.ValorInss									= dest_valores.ValorInss;
					dest_valores.ValorIrSpecified							= dest_valores.ValorIrSpecified;
					dest_valores.ValorIr									= dest_valores.ValorIr;
					dest_valores.ValorCsllSpecified							= dest_valores.ValorCsllSpecified;
					dest_valores.ValorCsll									= dest_valores.ValorCsll;
					dest_valores.OutrasRetencoesSpecified					= dest_valores.OutrasRetencoesSpecified;
					dest_valores.OutrasRetencoes							= dest_valores.OutrasRetencoes;
					dest_valores.ValorIssSpecified							= dest_valores.ValorIssSpecified;
					dest_valores.ValorIss									= dest_valores.ValorIss;
					dest_valores.AliquotaSpecified							= dest_valores.AliquotaSpecified;
					dest_valores.Aliquota									= dest_valores.Aliquota;
					dest_valores.DescontoIncondicionadoSpecified			= dest_valores.DescontoIncondicionadoSpecified;
					dest_valores.DescontoIncondicionado						= dest_valores.DescontoIncondicionado;
					dest_valores.DescontoCondicionadoSpecified				= dest_valores.DescontoCondicionadoSpecified;
					dest_valores.DescontoCondicionado						= dest_valores.DescontoCondicionado;
				}

				dest_ser.IssRetido					= orig_ser.IssRetido;
				dest_ser.ResponsavelRetencaoSpecified				        = dest_ser.ResponsavelRetencaoSpecified;
				dest_ser.ResponsavelRetencao							    = dest_ser.ResponsavelRetencao;
				dest_ser.ItemListaServico			= orig_ser.ItemListaServico;
				dest_ser.CodigoCnaeSpecified		= orig_ser.CodigoCnaeSpecified;
				dest_ser.CodigoCnae					= orig_ser.CodigoCnae;
				dest_ser.CodigoTributacaoMunicipio	= orig_ser.CodigoTributacaoMunicipio;
				dest_ser.Discriminacao				= orig_ser.Discriminacao;
				dest_ser.CodigoMunicipio			= orig_ser.CodigoMunicipio;
				dest_ser.CodigoPais					= orig_ser.CodigoPais;
				dest_ser.ExigibilidadeISS		= orig_ser.ExigibilidadeISS;
				dest_ser.MunicipioIncidenciaSpecified		= orig_ser.MunicipioIncidenciaSpecified;
				dest_ser.MunicipioIncidencia				= orig_ser.MunicipioIncidencia;
				dest_ser.NumeroProcesso					= orig_ser.NumeroProcesso;
			}

			if ( orig_idps.Prestador != null )
			{
				dest_idps.Prestador		= new nfsetipos.tcIdentificacaoPrestador();
				dest_idps.Prestador.CpfCnpj		= new nfsetipos.tcCpfCnpj();
				// The provider document is always labelled Cnpj, even when the service sent an
				// 11-digit Cpf in Item.
				dest_idps.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
				dest_idps.Prestador.CpfCnpj.Item		= orig_idps.Prestador.CpfCnpj.Item;
				dest_idps.Prestador.InscricaoMunicipal	= orig_idps.Prestador.InscricaoMunicipal;
			}

			if ( orig_idps.Tomador != null )
			{
				dest_idps.Tomador			= new nfsetipos.tcDadosTomador();
				dest_idps.Tomador.IdentificacaoTomador	=  new nfsetipos.tcIdentificacaoTomador();
				dest_idps.Tomador.IdentificacaoTomador.CpfCnpj	= new nfsetipos.tcCpfCnpj();
				dest_idps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orig_idps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_sollemex.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
				dest_idps.Tomador.IdentificacaoTomador.CpfCnpj.Item		= orig_idps.Tomador.IdentificacaoTomador.CpfCnpj.Item;
				dest_idps.Tomador.IdentificacaoTomador.InscricaoMunicipal	= orig_idps.Tomador.IdentificacaoTomador.InscricaoMunicipal;
				dest_idps.Tomador.RazaoSocial				            = orig_idps.Tomador.RazaoSocial;

				if ( orig_idps.Tomador.Endereco != null )
				{
					dest_idps.Tomador.Endereco =  new nfsetipos.tcEndereco();
					dest_idps.Tomador.Endereco.Endereco				= orig_idps.Tomador.Endereco.Endereco;
					dest_idps.Tomador.Endereco.Numero				= orig_idps.Tomador.Endereco.Numero;
					dest_idps.Tomador.Endereco.Complemento			= orig_idps.Tomador.Endereco.Complemento;
					dest_idps.Tomador.Endereco.Bairro				= orig_idps.Tomador.Endereco.Bairro;
					dest_idps.Tomador.Endereco.CodigoMunicipioSpecified	= orig_idps.Tomador.Endereco.CodigoMunicipioSpecified;
					dest_idps.Tomador.Endereco.CodigoMunicipio		= orig_idps.Tomador.Endereco.CodigoMunicipio;
					dest_idps.Tomador.Endereco.Uf					= orig_idps.Tomador.Endereco.Uf;
					// The country flag is set even when the source country is empty, so a default
					// 0 would be serialized in that case.
					dest_idps.Tomador.Endereco.CodigoPaisSpecified	= true;
					if( orig_idps.Tomador.Endereco.CodigoPais != null && orig_idps.Tomador.Endereco.CodigoPais != "")
						dest_idps.Tomador.Endereco.CodigoPais			= int.Parse(orig_idps.Tomador.Endereco.CodigoPais.Trim());
					dest_idps.Tomador.Endereco.Cep					= orig_idps.Tomador.Endereco.Cep.ToString();
				}

				if ( orig_idps.Tomador.Contato != null )
				{
					dest_idps.Tomador.Contato =  new nfsetipos.tcContato();
					dest_idps.Tomador.Contato.Email		= orig_idps.Tomador.Contato.Email;
					dest_idps.Tomador.Contato.Telefone	= orig_idps.Tomador.Contato.Telefone;
				}
			}
			dest_idps.Intermediario 			= null;
			dest_idps.ConstrucaoCivil			= null;
			dest_idps.RegimeEspecialTributacaoSpecified = orig_idps.RegimeEspecialTributacaoSpecified;
			dest_idps.RegimeEspecialTributacao = orig_idps.RegimeEspecialTributacao;
			dest_idps.OptanteSimplesNacional = orig_idps.OptanteSimplesNacional;
			dest_idps.IncentivoFiscal		 = orig_idps.IncentivoFiscal;					
		}

		/// <summary>
		/// Normalizes a note or RPS number to its integer text. For example "00045" gives "45", and
		/// an empty string gives "0".
		/// </summary>
		public string retornaNumeroNfse( string numeroNfse )
		{
			int numeroFinal = 0;

			// The length check uses the trimmed text but Substring uses the untrimmed one. For
			// example "123400000789" has 12 characters, drops its first four, and "00000789"
			// parses to 789. int.Parse then throws OverflowException when the remainder exceeds
			// Int32.MaxValue.
			if ( numeroNfse.Trim().Length > 11 )
				numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
			// A null or empty value keeps numeroFinal at 0.
			if ( numeroNfse != null && numeroNfse != "")
				numeroFinal = int.Parse(numeroNfse);

			return numeroFinal.ToString();
		}

		/// <summary>
		/// Builds one CompNfse fragment from the first matching elements of a reply, with no
		/// namespace and no root of its own; callers wrap it. The reply must contain at least one
		/// Numero, CodigoVerificacao and DataEmissao element, or the [0] reads throw.
		/// </summary>
		private string MontaCompNfse(string respPrefeitura, string psCnpj)
		{
			XmlDocument xmlRetorno = new XmlDocument();
			xmlRetorno.LoadXml(respPrefeitura);
			XmlNodeList arrayNumeroNfse       = xmlRetorno.GetElementsByTagName("Numero","*");
			string      numeroNfse;

			// The first Numero in document order is taken as the note number. It is normalized
			// when the per-CNPJ setting returns false and kept as the service sent it when it
			// returns true.
			if(!Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(psCnpj))
			{
				numeroNfse = retornaNumeroNfse(arrayNumeroNfse[0].InnerText);
			}
			else
				numeroNfse = arrayNumeroNfse[0].InnerText;

			XmlNodeList arrayRps              = xmlRetorno.GetElementsByTagName("IdentificacaoRps","*");
			XmlNodeList arrayIdentificacaoRps = xmlRetorno.GetElementsByTagName("InfDeclaracaoPrestacaoServico","*");
			XmlNodeList arrayDataEmissaoRps   = xmlRetorno.GetElementsByTagName("DataEmissaoRps","*");
			XmlNodeList arrayOptanteSimples   = xmlRetorno.GetElementsByTagName("OptanteSimplesNacional","*");
			XmlNodeList arrayNfseSubst        = xmlRetorno.GetElementsByTagName("NfseSubstituidora","*");
			XmlNodeList arrayDataEmissao      = xmlRetorno.GetElementsByTagName("DataEmissao","*");
			XmlNodeList arrayCodigoVerificacao= xmlRetorno.GetElementsByTagName("CodigoVerificacao","*");

			// The RPS number, series and type come from the first IdentificacaoRps by child
			// position 0, 1 and 2. With no IdentificacaoRps all three are empty.
			string      numeroRps = arrayRps!=null && arrayRps.Count>0?arrayRps[0].ChildNodes[0].InnerText:"";
			string      serieRps  = arrayRps!=null && arrayRps.Count>0?arrayRps[0].ChildNodes[1].InnerText:"";
			string      tipoRps   = arrayRps!=null && arrayRps.Count>0?arrayRps[0].ChildNodes[2].InnerText:"";

			// The note's DataEmissao fills the note date, the RPS date and the competence alike,
			// and the RPS status is fixed at 0.
			return  "<CompNfse><Nfse><InfNfse>"
				+"<Numero>"+numeroNfse+"</Numero>"
				+"<CodigoVerificacao>"+arrayCodigoVerificacao[0].InnerText+"</CodigoVerificacao>"
				+"<DataEmissao>"+arrayDataEmissao[0].InnerText+"</DataEmissao>"
				+"<DeclaracaoPrestacaoServico>"
				+"<InfDeclaracaoPrestacaoServico>"
				+"<Rps>"
				+"<IdentificacaoRps>"
				+"<Numero>"+numeroRps+"</Numero>"
				+"<Serie>"+serieRps+"</Serie>"
				+"<Tipo>"+tipoRps+"</Tipo>"
				+"</IdentificacaoRps>"
				+"<DataEmissao>"+arrayDataEmissao[0].InnerText+"</DataEmissao>"
				+" <Status>0</Status>"
				+"</Rps>"
				+"<Competencia>"+arrayDataEmissao[0].InnerText+"</Competencia>"
				+"</InfDeclaracaoPrestacaoServico>"
				+"</DeclaracaoPrestacaoServico>"
				+"</InfNfse></Nfse></CompNfse>";
		}

		/// <summary>
		/// Builds a cancellation confirmation from the request alone. The code is always 2,
		/// DataHora is the local time of the call, and the document is written inside a Cnpj
		/// element whatever its length.
		/// </summary>
		public string MontaRetCancelamento(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
		{
			string numero = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
			string cpfCnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			string dataHora = DateTime.Now.ToString( "yyyy-MM-ddTHH:mm:ss" );
			string numeroNota = "";

			// Here the number is normalized when the per-CNPJ setting returns true, the opposite
			// test from MontaCompNfse.
			if(FunGenericas.CarregaParamNumeroNotaPrefeitura(cpfCnpj))
			{
				numeroNota = retornaNumeroNfse(numero);
			}
			else
				numeroNota = numero;


			string retorno;

			// Values are concatenated without XML escaping, so an & or < in the registration
			// number would make the fragment malformed.
			retorno = "<RetCancelamento>"+
				"<NfseCancelamento versao=\"2.01\">"+
				"<Confirmacao>"+
				"<Pedido>"+
				"<InfPedidoCancelamento>"+
				"<IdentificacaoNfse>"+
				"<Numero>"+numeroNota+"</Numero>"+
				"<CpfCnpj>"+	"<Cnpj>"+cpfCnpj+"</Cnpj>"	+"</CpfCnpj>"+
				"<InscricaoMunicipal>"+envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal+"</InscricaoMunicipal>"+
				"<CodigoMunicipio>"+envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString()+"</CodigoMunicipio>"+
				"</IdentificacaoNfse>"+
				"<CodigoCancelamento>2</CodigoCancelamento>"+
				"</InfPedidoCancelamento>"+
				"</Pedido>"+
				"<DataHora>"+dataHora+"</DataHora>"+
				"</Confirmacao>"+
				"</NfseCancelamento>"+
				"</RetCancelamento>";

			return retorno;

		}


		/// <summary>
		/// Turns MensagemRetorno nodes into a string of normalized entries. An empty list gives an
		/// empty string; a null list throws in the foreach.
		/// </summary>
		private void montaMensagemRetorno(XmlNodeList listadeerros, out string msgRetorno)
		{
			msgRetorno="";

			string codigo = "";
			string mensagem = "";
			string correcao = "";

			// Fields are read by child position (code, message, correction), not by name, and a
			// missing child counts as blank.
			foreach ( XmlNode err in listadeerros )
			{
				codigo  = err.ChildNodes.Item(0) != null ? err.ChildNodes.Item(0).InnerText : "";
				mensagem= err.ChildNodes.Item(1) != null ? err.ChildNodes.Item(1).InnerText : "";
				correcao= err.ChildNodes.Item(2) != null ? err.ChildNodes.Item(2).InnerText : "";

				// Blank fields are filled with defaults. For example a node holding only "E10"
				// gives E10, "Não foi retornada mensagem de retorno!" and "Verficar erro
				// encontrado!".
				if ( codigo.Trim().Equals("") )
					codigo = "E99";
				if ( mensagem.Trim().Equals("") )
					mensagem = "Não foi retornada mensagem de retorno!";
				if ( correcao.Trim().Equals("") )
					correcao = "Verficar erro encontrado!";

				// Values are appended as raw text, so an & or < in a message from the service
				// would make the built response malformed.
				msgRetorno += "<MensagemRetorno><Codigo>"+codigo+"</Codigo><Mensagem>"+mensagem+"</Mensagem><Correcao>"+correcao+"</Correcao></MensagemRetorno>";
			}

		}
		#endregion

		#region Funcoes Auxiliares

		/// <summary>
		/// Posts one SOAP message and returns the raw response body. When pSoap is empty it builds
		/// the default envelope from the operation and request names, placing the header and the
		/// payload in CDATA. A non-success HTTP status makes GetResponse throw WebException, which
		/// reaches the caller.
		/// </summary>
		private string Transmite(string url, X509Certificate2 certificado, string operacao, string request, string xmlEnvio, string pSoap = "")
		{
			string xmlSoap = "";

			// The default empty pSoap selects the built envelope; any non-empty string is sent
			// exactly as given.
			if(pSoap == "")
			{
				xmlSoap = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><nfse_web_service."+operacao+" xmlns=\"Tributario\"><"+request+"><nfseCabecMsg><![CDATA["+CABECALHO+"]]></nfseCabecMsg><nfseDadosMsg><![CDATA["+xmlEnvio+"]]></nfseDadosMsg></"+request+"></nfse_web_service."+operacao+"></soap:Body></soap:Envelope>";
			}
			else
			{
				xmlSoap = pSoap;
			}

			// SOAPAction is always built from the operation name, even when a prebuilt envelope is
			// supplied.
			string soapAction = "Tributarioaction/ANFSE_WEB_SERVICE."+operacao;

			Log.WriteLine("soapAction:"+soapAction);

			Log.WriteLine("SOAP Enviado\r\n" + xmlSoap);

			HttpWebRequest request1 = (HttpWebRequest)WebRequest.Create(url);

			// These are process-wide ServicePointManager settings, so they also affect every other
			// HTTP request the program makes after this call.
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls; 

			// The certificate callback and the client certificate are applied only to https URLs.
			// A URL that starts with uppercase "HTTPS" does not match this test.
			if(url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
				if ( certificado != null )
					request1.ClientCertificates.Add(certificado);
			}
			request1.Method = "POST";
			request1.ContentType = "text/xml; charset=utf-8";
			request1.Headers.Add("SOAPAction", soapAction);

			UTF8Encoding encoding = new UTF8Encoding();
			// ContentLength must count UTF-8 bytes and not characters. For example "ção" has 3
			// characters but 5 bytes, so using string length would cut off the end of the body.
			byte[] data = encoding.GetBytes(xmlSoap);
			request1.ContentLength = data.Length;
			Stream stream = request1.GetRequestStream();
			stream.Write(data, 0, data.Length);
			stream.Close();

			// The whole body is read as text using the reader's default UTF-8 detection.
			WebResponse response = request1.GetResponse();
			StreamReader reader = new StreamReader(response.GetResponseStream());
			string retorno = reader.ReadToEnd();
			reader.Close();
			return retorno;
		}

		#endregion
	}
}
