using GardaVia.Email.Abstractions;
using HandlebarsDotNet;

namespace GardaVia.Email
{
	public class EmailTokenReplacer : IEmailTokenReplacer
	{
		public string Replace(string input, object data)
		{
			// Providers go on an environment of this call, so the static Handlebars configuration
			// is left as it is.
			var handlebars = Handlebars.Create();
			handlebars.Configuration.FormatterProviders.Add(new EmailTokenNotFoundFormatter());

			var template = handlebars.Compile(input);

			return template(data);
		}

		public string Replace(string input, string dateFormat, object data)
		{
			// The date provider is registered before the not-found one.
			var handlebars = Handlebars.Create();
			handlebars.Configuration.FormatterProviders.Add(new EmailTokenDateFormatter(dateFormat));
			handlebars.Configuration.FormatterProviders.Add(new EmailTokenNotFoundFormatter());

			var template = handlebars.Compile(input);

			return template(data);
		}
	}
}
