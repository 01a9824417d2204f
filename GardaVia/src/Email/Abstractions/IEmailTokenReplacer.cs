/*
 * Replaces tokens in text with values from a data object, with an optional date format.
 */
namespace GardaVia.Email.Abstractions
{
    public interface IEmailTokenReplacer
    {
        string Replace(string input, object data);
        string Replace(string input, string dateFormat, object data);
    }
}
