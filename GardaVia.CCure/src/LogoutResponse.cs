/*
 * Carries two strings, Error and Response, and nothing else.
 */
namespace GardaVia.CCure
{
    public class LogoutResponse
    {
        public string Error { get; set; }

        public string Response { get; set; }
    }
}
