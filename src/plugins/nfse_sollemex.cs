/*
 * Maps the NFS-e web service's messages onto classes for XmlSerializer, all in one XML namespace.
 * Five XmlRoot classes carry the requests: send a lot, query a lot, query by RPS, query a range
 * and cancel. Each is a tree of the tc* types below, and three more roots describe replies. The
 * plugin fills these from its nfsetipos envelopes, as ConverteEnviarLoteRpsEnvio and
 * ConverteConsultarNfseEnvio in the tests show, so where a field here differs from its nfsetipos
 * twin the conversion must bridge it. A value-type field with a matching ...Specified flag is
 * written only when the flag is true; every other value-type field is always written, 0 included,
 * and null strings and objects are left out.
 */
using System;
using System.Xml.Serialization;

// Classes do layout ABRASF 2.01 da prefeitura (estilo xsd.exe), só com os membros que o plugin_sollemex2 usa.
// A ordem dos campos é a ordem dos elementos no XML (ver nfse_sollemex.xsd).
namespace nfse_sollemex
{
	/// <summary>
	/// The member names must equal the element names Cnpj and Cpf, because XmlChoiceIdentifier
	/// picks the element by enum name; IncludeInSchema=false keeps this enum out of any schema
	/// exported from these classes.
	/// </summary>
	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd", IncludeInSchema=false)]
	public enum ItemChoiceType { Cnpj, Cpf }

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	[XmlRoot(Namespace="http://www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public partial class EnviarLoteRpsEnvio
	{
		/// <summary>
		/// A null LoteRps is left out, giving an empty root element.
		/// </summary>
		public tcLoteRps LoteRps;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcLoteRps
	{
		public string NumeroLote;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		/// <summary>
		/// QuantidadeRps has no Specified flag, so it is always written, as 0 if never set; nothing
		/// in this class derives it from ListaRps.
		/// </summary>
		public int QuantidadeRps;
		/// <summary>
		/// Written as a ListaRps wrapper with one Rps child per array entry; a null array leaves
		/// out the wrapper altogether.
		/// </summary>
		[XmlArrayItem("Rps", IsNullable=false)]
		public tcDeclaracaoPrestacaoServico[] ListaRps;
		/// <summary>
		/// Id goes out as an attribute of LoteRps rather than a child element, and is omitted when
		/// null.
		/// </summary>
		[XmlAttribute]
		public string Id;
		[XmlAttribute(DataType="token")]
		public string versao;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcCpfCnpj
	{
		/// <summary>
		/// On writing, ItemElementName decides whether Item becomes a Cnpj or a Cpf element; on
		/// reading, the serializer sets it from the element found. Its default is Cnpj, the first
		/// enum member, so a CPF needs the flag set explicitly.
		/// </summary>
		[XmlElement("Cnpj", typeof(string))]
		[XmlElement("Cpf", typeof(string))]
		[XmlChoiceIdentifier("ItemElementName")]
		public string Item;
		[XmlIgnore]
		public ItemChoiceType ItemElementName;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcDeclaracaoPrestacaoServico
	{
		public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcInfDeclaracaoPrestacaoServico
	{
		public tcInfRps Rps;
		/// <summary>
		/// DataType date writes only the day part (yyyy-MM-dd) and drops any time of day; with no
		/// Specified flag, an unset value still goes out, as 0001-01-01.
		/// </summary>
		[XmlElement(DataType="date")]
		public DateTime Competencia;
		public tcDadosServico Servico;
		public tcIdentificacaoPrestador Prestador;
		public tcDadosTomador Tomador;
		/// <summary>
		/// The class has no members, so a non-null Intermediario is written as an empty element and
		/// a null one is omitted. This class also has no ConstrucaoCivil, unlike
		/// nfsetipos.tcInfDeclaracaoPrestacaoServico, so that part of the envelope has no place in
		/// the XML sent.
		/// </summary>
		public tcDadosIntermediario Intermediario;
		/// <summary>
		/// Written only when RegimeEspecialTributacaoSpecified is true; OptanteSimplesNacional and
		/// IncentivoFiscal below have no flag and always appear, as 0 if unset.
		/// </summary>
		public sbyte RegimeEspecialTributacao;
		[XmlIgnore]
		public bool RegimeEspecialTributacaoSpecified;
		public sbyte OptanteSimplesNacional;
		public sbyte IncentivoFiscal;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcInfRps
	{
		public tcIdentificacaoRps IdentificacaoRps;
		[XmlElement(DataType="date")]
		public DateTime DataEmissao;
		public sbyte Status;
		/// <summary>
		/// Left null, no RpsSubstituido element is written.
		/// </summary>
		public tcIdentificacaoRps RpsSubstituido;
		[XmlAttribute]
		public string Id;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcIdentificacaoRps
	{
		public string Numero;
		public string Serie;
		public sbyte Tipo;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcDadosServico
	{
		public tcValoresDeclaracaoServico Valores;
		public sbyte IssRetido;
		/// <summary>
		/// Conversao_do_servico expects this flag set with value 1 for the first RPS of lote.xml
		/// and unset for the second.
		/// </summary>
		public sbyte ResponsavelRetencao;
		[XmlIgnore]
		public bool ResponsavelRetencaoSpecified;
		public string ItemListaServico;
		public int CodigoCnae;
		[XmlIgnore]
		public bool CodigoCnaeSpecified;
		public string CodigoTributacaoMunicipio;
		public string Discriminacao;
		public int CodigoMunicipio;
		/// <summary>
		/// Kept as text, so a code such as "0249" keeps its leading zero. Conversao_do_servico
		/// expects null, and so no element, for the second RPS, and "1058" from the converter when
		/// the first one's country is null.
		/// </summary>
		public string CodigoPais;
		public sbyte ExigibilidadeISS;
		/// <summary>
		/// For the second RPS, whose CodigoMunicipio the test sets to 5103403, Conversao_do_servico
		/// expects the same 5103403 here with the flag on; for the first it expects the flag off.
		/// </summary>
		public int MunicipioIncidencia;
		[XmlIgnore]
		public bool MunicipioIncidenciaSpecified;
		public string NumeroProcesso;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcValoresDeclaracaoServico
	{
		/// <summary>
		/// ValorServicos is the only amount without a flag and is always present;
		/// Conversao_do_servico expects Aliquota and ValorIss to be absent for the first RPS and
		/// present for the second.
		/// </summary>
		public decimal ValorServicos;
		public decimal ValorDeducoes;
		[XmlIgnore]
		public bool ValorDeducoesSpecified;
		public decimal ValorPis;
		[XmlIgnore]
		public bool ValorPisSpecified;
		public decimal ValorCofins;
		[XmlIgnore]
		public bool ValorCofinsSpecified;
		public decimal ValorInss;
		[XmlIgnore]
		public bool ValorInssSpecified;
		public decimal ValorIr;
		[XmlIgnore]
		public bool ValorIrSpecified;
		public decimal ValorCsll;
		[XmlIgnore]
		public bool ValorCsllSpecified;
		public decimal OutrasRetencoes;
		[XmlIgnore]
		public bool OutrasRetencoesSpecified;
		public decimal ValorIss;
		[XmlIgnore]
		public bool ValorIssSpecified;
		public decimal Aliquota;
		[XmlIgnore]
		public bool AliquotaSpecified;
		public decimal DescontoIncondicionado;
		[XmlIgnore]
		public bool DescontoIncondicionadoSpecified;
		public decimal DescontoCondicionado;
		[XmlIgnore]
		public bool DescontoCondicionadoSpecified;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcIdentificacaoPrestador
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcDadosTomador
	{
		public tcIdentificacaoTomador IdentificacaoTomador;
		public string RazaoSocial;
		public tcEndereco Endereco;
		public tcContato Contato;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcIdentificacaoTomador
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		/// <summary>
		/// nfsetipos.tcIdentificacaoTomador has no such field; Conversao_do_tomador expects it
		/// filled ("131234567") for the first RPS of lote.xml and null for the second.
		/// </summary>
		public string InscricaoEstadual;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcEndereco
	{
		public string Endereco;
		public string Numero;
		public string Complemento;
		public string Bairro;
		public int CodigoMunicipio;
		[XmlIgnore]
		public bool CodigoMunicipioSpecified;
		public string Uf;
		/// <summary>
		/// A string here, while nfsetipos.tcEndereco holds CodigoPais as an int with its own
		/// Specified flag.
		/// </summary>
		public string CodigoPais;
		public string Cep;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcContato
	{
		public string Telefone;
		public string Email;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcDadosIntermediario
	{
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	[XmlRoot(Namespace="http://www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public partial class ConsultarLoteRpsEnvio
	{
		public tcIdentificacaoPrestador Prestador;
		public string Protocolo;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	[XmlRoot(Namespace="http://www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public partial class ConsultarNfseRpsEnvio
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public tcIdentificacaoPrestador Prestador;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	[XmlRoot(Namespace="http://www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public partial class ConsultarNfseFaixaEnvio
	{
		public tcIdentificacaoPrestador Prestador;
		public ConsultarNfseFaixaEnvioFaixa Faixa;
		/// <summary>
		/// Pagina is text and is omitted when null.
		/// </summary>
		public string Pagina;
	}

	[XmlType(AnonymousType=true, Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class ConsultarNfseFaixaEnvioFaixa
	{
		/// <summary>
		/// Conversao_da_faixa_mantem_o_numero_final expects both ends copied from the request, for
		/// example 2 and 3.
		/// </summary>
		public string NumeroNfseInicial;
		public string NumeroNfseFinal;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	[XmlRoot(Namespace="http://www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public partial class CancelarNfseEnvio
	{
		public tcPedidoCancelamento Pedido;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcPedidoCancelamento
	{
		public tcInfPedidoCancelamento InfPedidoCancelamento;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcInfPedidoCancelamento
	{
		public tcIdentificacaoNfse IdentificacaoNfse;
		/// <summary>
		/// nfsetipos.tcInfPedidoCancelamento has no such flag, so this code reaches the XML only if
		/// the conversion sets CodigoCancelamentoSpecified.
		/// </summary>
		public sbyte CodigoCancelamento;
		[XmlIgnore]
		public bool CodigoCancelamentoSpecified;
		[XmlAttribute]
		public string Id;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcIdentificacaoNfse
	{
		public string Numero;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		/// <summary>
		/// No flag: always written, as 0 if unset.
		/// </summary>
		public int CodigoMunicipio;
	}

	// Respostas: lidas só pelos conversores privados do plugin.

	[XmlType(AnonymousType=true, Namespace="http://www.abrasf.org.br/nfse.xsd")]
	[XmlRoot(Namespace="http://www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public partial class EnviarLoteRpsSincronoResposta
	{
		/// <summary>
		/// When reading, the serializer picks Item's runtime type from the element name, so callers
		/// must test its type, and a reply with none of the three leaves Item null. ListaNfse maps
		/// to a class with no members, so the notes inside it are skipped and only its presence
		/// shows.
		/// </summary>
		[XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
		[XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
		[XmlElement("ListaNfse", typeof(EnviarLoteRpsSincronoRespostaListaNfse))]
		public object Item;
	}

	[XmlType(AnonymousType=true, Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class EnviarLoteRpsSincronoRespostaListaNfse
	{
	}

	[XmlType(AnonymousType=true, Namespace="http://www.abrasf.org.br/nfse.xsd")]
	[XmlRoot(Namespace="http://www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public partial class ListaMensagemRetorno
	{
		/// <summary>
		/// There is no array wrapper: each MensagemRetorno directly under the list becomes one
		/// entry in document order, and with none the array stays null.
		/// </summary>
		[XmlElement("MensagemRetorno")]
		public tcMensagemRetorno[] MensagemRetorno;
	}

	[XmlType(AnonymousType=true, Namespace="http://www.abrasf.org.br/nfse.xsd")]
	[XmlRoot(Namespace="http://www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public partial class ListaMensagemRetornoLote
	{
		[XmlElement("MensagemRetorno")]
		public tcMensagemRetornoLote[] MensagemRetorno;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcMensagemRetorno
	{
		public string Codigo;
		public string Mensagem;
		public string Correcao;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcMensagemRetornoLote
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public string Codigo;
		public string Mensagem;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcInfNfse
	{
		/// <summary>
		/// When reading, elements with no member here are skipped, such as NfseSubstituida or
		/// OutrasInformacoes, which nfsetipos.tcInfNfse has.
		/// </summary>
		public string Numero;
		public string CodigoVerificacao;
		/// <summary>
		/// It has no DataType, so unlike the RPS dates this is read as a full xs:dateTime with time
		/// of day.
		/// </summary>
		public DateTime DataEmissao;
		public tcValoresNfse ValoresNfse;
		public decimal ValorCredito;
		[XmlIgnore]
		public bool ValorCreditoSpecified;
		/// <summary>
		/// Here the prestador's address arrives nested as PrestadorServico/Endereco, whereas
		/// nfsetipos.tcInfNfse holds it directly in EnderecoPrestadorServico.
		/// </summary>
		public tcDadosPrestador PrestadorServico;
		public tcIdentificacaoOrgaoGerador OrgaoGerador;
		public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
		[XmlAttribute]
		public string Id;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcValoresNfse
	{
		public decimal BaseCalculo;
		[XmlIgnore]
		public bool BaseCalculoSpecified;
		public decimal Aliquota;
		[XmlIgnore]
		public bool AliquotaSpecified;
		public decimal ValorIss;
		[XmlIgnore]
		public bool ValorIssSpecified;
		/// <summary>
		/// No flag: if the element is missing on read, the value stays 0.
		/// </summary>
		public decimal ValorLiquidoNfse;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcDadosPrestador
	{
		public tcEndereco Endereco;
	}

	[XmlType(Namespace="http://www.abrasf.org.br/nfse.xsd")]
	public partial class tcIdentificacaoOrgaoGerador
	{
		public int CodigoMunicipio;
		public string Uf;
	}
}
