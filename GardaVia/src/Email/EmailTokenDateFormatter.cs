/*
 * Handlebars formatter provider that accepts only DateTime values and returns itself as their
 * formatter; the explicit interface method forwards each value and writer to the class's Format,
 * which has the format string given at construction.
 */
using HandlebarsDotNet;
using HandlebarsDotNet.IO;
using log4net;
using System;
using System.Linq.Expressions;
using System.Runtime.InteropServices.ComTypes;

namespace GardaVia.Email
{
	public partial class EmailTokenDateFormatter : IFormatter, IFormatterProvider
	{
		private readonly string _Format;

		public EmailTokenDateFormatter(string format)
		{
			this._Format = format;
		}

		public bool TryCreateFormatter(Type type, out IFormatter formatter)
		{
			if (type != typeof(DateTime))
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
