/*
 * Marks whether a mail action succeeded or failed.
 */
namespace MailSender
{
	public enum MailActionStatus
	{
		Success,
		Error
	}
}
