using GardaVia.Email.Abstractions;
using HandlebarsDotNet;

namespace GardaVia.Email
{
	public class EmailTokenReplacer : IEmailTokenReplacer
	{
		public string Replace(string input, object data)
		{
			// Providers go on the static Handlebars configuration, so they also apply to every
			// later Compile in the process.
			Handlebars.Configuration.FormatterProviders.Add(new EmailTokenNotFoundFormatter());

			var template = Handlebars.Compile(input);

			return template(data);
		}

		public string Replace(string input, string dateFormat, object data)
		{
			// The date provider is registered before the not-found one.
			Handlebars.Configuration.FormatterProviders.Add(new EmailTokenDateFormatter(dateFormat));
			Handlebars.Configuration.FormatterProviders.Add(new EmailTokenNotFoundFormatter());

			var template = Handlebars.Compile(input);

			return template(data);
		}
	}
}
