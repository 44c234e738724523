/*
 * Plain settings for one container: its id, name and tag, plus switches for Telegram notification
 * and stopping on error.
 */
namespace Lanrafen.Model.Configs
{
	public class ContainerConfig
	{
		public string ContainerId { get; set; }

		public string Name { get; set; }

		public string Tag { get; set; }

		public bool TelegramNotification { get; set; }

		public bool StopOnError { get; set; }
	}
}
