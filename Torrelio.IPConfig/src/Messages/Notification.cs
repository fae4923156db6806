/*
 * Holds a per-run GUID string used as the token for settings-request messages.
 */
using System;

namespace Torrelio.IPConfig.Messages
{
	static class Notification
	{
		public static readonly string ConfigureSettings = Guid.NewGuid().ToString();
	}
}
