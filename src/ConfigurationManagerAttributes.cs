// This file allows to use Configuration Manager order hints without referencing its assembly.
#pragma warning disable CS0436 //Type conflicts with imported type
#pragma warning disable IDE1006 // Naming Styles
namespace ValheimDiscordRelay
{
	sealed class ConfigurationManagerAttributes
	{
		/// <summary>
		/// Higher values are listed earlier; null leaves the manager's own ordering.
		/// </summary>
		public int? Order;
	}
}
#pragma warning restore IDE1006 // Naming Styles
#pragma warning restore CS0436 // Type conflicts with imported type
