/*
 * Handlebars formatter that writes an unresolved binding back out as its own placeholder, so a
 * token with no data stays visible in the rendered text.
 */
using HandlebarsDotNet;
using HandlebarsDotNet.IO;
using log4net;
using System;
using System.Linq.Expressions;

namespace GardaVia.Email
{
	public class EmailTokenNotFoundFormatter : IFormatter, IFormatterProvider
	{
		public void Format<T>(T value, in EncodedTextWriter writer)
		{
			// A missing token Name gives "{{Name}}"; a value that is not an UndefinedBindingResult
			// gives "{{}}".
			writer.Write("{{" + (value as UndefinedBindingResult)?.Value + "}}");
		}

		public bool TryCreateFormatter(Type type, out IFormatter formatter)
		{
			if (type != typeof(UndefinedBindingResult))
			{
				formatter = null;

				return false;
			}

			formatter = this;
			return true;
		}

		void IFormatter.Format<T>(T value, in EncodedTextWriter writer)
		{
			Format(value, writer);
		}
	}
}
