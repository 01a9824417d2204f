/*
 * Per-field display settings: password masking, access permission, template text and
 * searchability.
 */
using System;

namespace GardaVia.LnlOpenAccess
{
	[Serializable]
	public class DisplayAttributes
	{
		public bool is_password { get; set; }
		public FieldAccessType permission { get; set; }
		public string template { get; set; }
		public bool is_searchable { get; set; }
	}
}
