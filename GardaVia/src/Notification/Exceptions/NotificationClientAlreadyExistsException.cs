/*
 * Defines an exception derived from Exception whose three constructors only forward an optional
 * message and inner exception to the matching base constructors.
 */
using System;

namespace GardaVia.Notification.Exceptions
{
	public class NotificationClientAlreadyExistsException : Exception
	{
		public NotificationClientAlreadyExistsException() : base()
		{
		}

		public NotificationClientAlreadyExistsException(string message) : base(message)
		{
		}

		public NotificationClientAlreadyExistsException(string message, Exception inner)  : base(message, inner)
		{

		}
	}
}
