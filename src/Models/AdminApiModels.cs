/*
 * Plain data classes that System.Text.Json fills and writes, all with public settable properties.
 * Every list starts empty and nearly every string starts as "", so a missing field does not leave
 * null, while nested objects and a few values stay nullable. Only EnvioFeito adds behavior: two
 * [JsonIgnore] properties, computed from its stored fields for display, that are never serialized.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PrileZo.Models
{
    // O que o Maestro conta do Heimdall hoje. Persona, limites, estilos prontos, jogos, plano.
    public sealed class HeimdallPersona
    {
        public string Arquetipo { get; set; } = "";
        public string NomePersona { get; set; } = "";
        public string Interesses { get; set; } = "";
        public string NaoFalar { get; set; } = "";
    }

    public sealed class HeimdallEstado
    {
        /// <summary>
        /// Nullable, so code that reads it must handle a missing persona.
        /// </summary>
        public HeimdallPersona? Persona { get; set; }
        public int Vagas { get; set; }
        public int Validas { get; set; }
        public int Exigidas { get; set; }
        public int Minimo { get; set; }
        public int Maximo { get; set; }
        public bool ServicoLigado { get; set; }
        public int MaximoSalvas { get; set; }
        public List<HeimdallEstilo> Estilos { get; set; } = new();
        public List<HeimdallRascunho> Pendentes { get; set; } = new();
        public List<HeimdallJogo> Jogos { get; set; } = new();
        public string Plano { get; set; } = "";
    }

    public sealed class HeimdallAprovacao
    {
        public bool Ok { get; set; }
        public string Aviso { get; set; } = "";
        public List<HeimdallRascunho> Pendentes { get; set; } = new();
        /// <summary>
        /// Nullable, unlike the list next to it, which always exists.
        /// </summary>
        public MessageRecord? Mensagens { get; set; }
    }

    // Resultado do Maestro ao tratar a volta do Heimdall.
    public sealed class HeimdallLote
    {
        public int Guardados { get; set; }
        public int Barrados { get; set; }
        public int Invalidos { get; set; }
        public List<HeimdallDescartada> Descartadas { get; set; } = new();
        public List<HeimdallRascunho> Pendentes { get; set; } = new();
    }

    // O extrato de envios: o que foi de fato entregue e por onde passou. A tela lê isso.
    public sealed class EnvioFeito
    {
        /// <summary>
        /// Its Em is a text timestamp, while ComentarioRecebido.Em is a number.
        /// </summary>
        public long Id { get; set; }
        // ISO UTC.
        public string Em { get; set; } = "";
        public string Canal { get; set; } = "";
        public string Resultado { get; set; } = "";
        public string Jogo { get; set; } = "";
        public string Texto { get; set; } = "";
        public string Motivo { get; set; } = "";
        // Leitura pronta para a linha da tela, com a data na hora de cá.
        [JsonIgnore] public string Linha
        {
            get
            {
                // AssumeUniversal treats a string without an offset as UTC and AdjustToUniversal
                // returns a UTC value, so ToLocalTime converts it correctly. Example: 15:30 UTC
                // shows as 12:30 on a machine at UTC−3. The year is dropped, and text that fails
                // to parse is shown as it is.
                var data = DateTime.TryParse(Em, null,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal, out var quando)
                    ? quando.ToLocalTime().ToString("dd/MM HH:mm")
                    : Em;
                // Each part appears only when it is non-blank. Example: Canal "abc" and an empty
                // Jogo give the date followed by "  @abc".
                var quem = string.IsNullOrWhiteSpace(Canal) ? "" : "  @" + Canal;
                var onde = string.IsNullOrWhiteSpace(Jogo) ? "" : "  (" + Jogo + ")";
                return data + quem + onde;
            }
        }
        /// <summary>
        /// An exact, case-sensitive comparison; any other Resultado counts as not delivered.
        /// </summary>
        [JsonIgnore] public bool Entregue => Resultado == "entregue";
    }

    public sealed class ExtratoDeEnvios
    {
        public int Total { get; set; }
        public int Entregues { get; set; }
        public ExtratoResumo? Resumo { get; set; }
        public List<EnvioFeito> Itens { get; set; } = new();
    }

    public sealed class ExtratoResumo
    {
        public int Entregues { get; set; }
        public int Recusados { get; set; }
        public int Pulados { get; set; }
        public int CanaisAlcancados { get; set; }
        /// <summary>
        /// Nullable, unlike the other strings in these classes, so "no value" stays distinct from
        /// an empty string.
        /// </summary>
        public string? UltimoEnvio { get; set; }
    }

    // O teste do canal como o viewer vê: até onde a chave chegou e o recado.
    public sealed class Diagnostico
    {
        public bool Ok { get; set; }
        public string Stage { get; set; } = "";
        public List<string> Steps { get; set; } = new();
        /// <summary>
        /// Nullable; the diagnosis can arrive without this part.
        /// </summary>
        public Recepcao? Recepcao { get; set; }
    }

    // O estado do recado do Maestro para o viewer: recebido, pendente ou ausente.
    public sealed class Recepcao
    {
        public bool Ok { get; set; }
        public string Codigo { get; set; } = "";
        public string Frase { get; set; } = "";
        public string Canal { get; set; } = "";
        public string Situacao { get; set; } = "";
        /// <summary>
        /// Defaults to 0 when the field is missing from the JSON.
        /// </summary>
        public int DiasRestantes { get; set; }
    }

    public sealed class AceiteDoTermo
    {
        public string Versao { get; set; } = "";
        public string AceitoEm { get; set; } = "";
        public string Origem { get; set; } = "";
    }

    public sealed class TermoDaEscuta
    {
        public bool Exigido { get; set; }
        public string Versao { get; set; } = "";
        public int TetoHorasDia { get; set; }
        /// <summary>
        /// Null when there is no acceptance to report.
        /// </summary>
        public AceiteDoTermo? Aceite { get; set; }
    }

    public sealed class TermoNaTela
    {
        public bool Exigido { get; set; }
        public string Versao { get; set; } = "";
        public AceiteDoTermo? Aceite { get; set; }
    }

    public sealed class ConsentimentoDaVoz
    {
        public string Versao { get; set; } = "";
        public TextoDoConsentimento? Texto { get; set; }
        public bool Aceito { get; set; }
        public string AceitoEm { get; set; } = "";
        public bool Ligado { get; set; }
    }

    public sealed class TextoDoConsentimento
    {
        public string Titulo { get; set; } = "";
        public string Resumo { get; set; } = "";
        public List<BlocoDoConsentimento> Blocos { get; set; } = new();
    }

    public sealed class BlocoDoConsentimento
    {
        public string Titulo { get; set; } = "";
        public List<string> Itens { get; set; } = new();
    }

    public sealed class HorasDaEscuta
    {
        public double Usadas { get; set; }
        public double Teto { get; set; }
        public double Restantes { get; set; }
        public int Blocos { get; set; }
        public string VoltaEm { get; set; } = "";
    }

    public sealed class EscutaNaTela
    {
        public bool Ligada { get; set; }
        public bool Liberada { get; set; }
        public string Motivo { get; set; } = "";
        public string Code { get; set; } = "";
        public TermoNaTela? Termo { get; set; }
        public HorasDaEscuta? Horas { get; set; }
        public int FalasValidas { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays distinct from false.
        /// </summary>
        public bool? AoVivo { get; set; }
    }

    public sealed class EscutaDeHoje
    {
        public string Dia { get; set; } = "";
        public string DiaBr { get; set; } = "";
        public string Canal { get; set; } = "";
        public EscutaNaTela? Escuta { get; set; }
    }

    public sealed class RecebidosUltimos
    {
        public string Canal { get; set; } = "";
        public bool AoVivo { get; set; }
        /// <summary>
        /// Nullable; set only when there is a start time to report.
        /// </summary>
        public long? AoVivoDesde { get; set; }
        public ContagemDeRecebidos? NestaLive { get; set; }
        public ContagemDeRecebidos? Hoje { get; set; }
        public List<ComentarioRecebido> Itens { get; set; } = new();
    }

    public sealed class ContagemDeRecebidos
    {
        public int Entregues { get; set; }
    }

    public sealed class ComentarioRecebido
    {
        public long Id { get; set; }
        /// <summary>
        /// A numeric timestamp whose unit is not given here, unlike the text timestamp in
        /// EnvioFeito.
        /// </summary>
        public long Em { get; set; }
        public string Nick { get; set; } = "";
        public string Texto { get; set; } = "";
        public string Origem { get; set; } = "";
    }
}
