/*
 * Seven outcome values for a send, numbered from 0 in declaration order.
 */
namespace PrileZo.Models;

public enum EnvioTipo
{
    Enviado,
    Pulo,
    Cadencia,
    SemAcervo,
    SemAcesso,
    Erro,
    KickExpirou,
}
