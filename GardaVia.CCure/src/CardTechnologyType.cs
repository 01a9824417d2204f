/*
 * Card encoding technologies numbered from 1, so default(CardTechnologyType) matches neither
 * member.
 */
namespace GardaVia.CCure
{
    public enum CardTechnologyType
    {
        Magnetic = 1,
        Weigand = 2
    }
}
