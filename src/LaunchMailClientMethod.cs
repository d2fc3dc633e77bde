/*
 * Chooses whether the compose dialog opens through MAPI or a mailto URI.
 */
namespace MailSender
{
	public enum LaunchMailClientMethod
	{
		Mapi,
		Mailto,
	}
}
