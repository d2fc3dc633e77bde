/*
 * Holds a mail action's outcome: its status and, for errors, the causing exception.
 */
using System;

namespace MailSender
{
	public class MailActionResult
	{
		public MailActionStatus Status { get; set; }
		public Exception Exception { get; set; }

		public MailActionResult(MailActionStatus status, Exception exception = null)
		{
			Status = status;
			Exception = exception;
		}
	}
}
