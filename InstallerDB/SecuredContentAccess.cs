/*
 * Loads a secured-content type by reflection from an assembly named in settings for the current
 * processor architecture, and exposes its Get and Set methods as delegates bound to that one
 * object.
 */
using System;
using System.Reflection;

namespace InstallerDB
{
	public class SecuredContentAccess
	{
		public SecuredContentAccess()
		{
			object sca = Activator.CreateInstance(Assembly.Load(Settings.Instance["SecuredContent_" + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")]).GetType("Syravex.SDK.SecuredContent.SecuredContentAccess"));
			@get = (Get)Delegate.CreateDelegate(typeof(Get), sca, "Get");
			@set = (Set)Delegate.CreateDelegate(typeof(Set), sca, "Set");
		}
		public delegate string Get(string key);

		public Get @get { get; private set; }
		public delegate void Set(string key, string value, bool IsEncrypt);

		public Set @set { get; private set; }
	}
}
