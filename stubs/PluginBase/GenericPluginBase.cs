// Stand-in for the platform's plug-in base class, which the plug-in host hands in. It holds only
// the members that CommonDBPlugin and the host example use.
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Syravex.Impact.Databases.Plugins
{
    public abstract class GenericPluginBase
    {
        #region Methods

        /// <summary>
        /// Loads the plug-in's settings; a relative path is taken from the plug-in assembly's folder.
        /// Throws when the file is missing or is not XML.
        /// </summary>
        protected void ReadConfiguration(string path)
        {
            new XmlDocument().Load(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), path));
        }

        public void Distribute(List<string> modifiedRoles, XmlDocument fullConfig, XmlDocument diffConfig)
        {
            RealDistribute(modifiedRoles, fullConfig, diffConfig);
        }

        public void Terminate()
        {
            RealTerminate();
        }

        protected abstract void RealDistribute(List<string> modifiedRoles, XmlDocument fullConfig, XmlDocument diffConfig);

        protected abstract void RealTerminate();

        #endregion
    }
}
