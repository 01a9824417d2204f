using HandlebarsDotNet;
using System;

namespace GardaVia.Email
{
	public partial class EmailTokenDateFormatter
	{
		/// <summary>
		/// Writes a DateTime token with the configured format.
		/// </summary>
		public void Format<T>(T value, in EncodedTextWriter writer)
		{
			writer.Write(((DateTime)(object)value).ToString(this._Format));
		}
	}
}
