/*
 * Declares an exception with the same three forwarding constructors; it adds no fields, so it
 * carries nothing beyond base Exception state and differs only in type.
 */
using System;

namespace GardaVia.Notification.Exceptions
{
	public class NotificationClientNotFoundException : Exception
	{
		public NotificationClientNotFoundException() : base()
		{
		}

		public NotificationClientNotFoundException(string message) : base(message)
		{
		}

		public NotificationClientNotFoundException(string message, Exception inner)  : base(message, inner)
		{

		}
	}
}
