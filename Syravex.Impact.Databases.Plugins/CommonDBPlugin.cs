/*
 * A database plugin that reads its settings from a fixed XML path when it is created; its
 * terminate and distribute overrides have empty bodies and do nothing.
 */
using System.Collections.Generic;
using System.Xml;

namespace Syravex.Impact.Databases.Plugins
{
    public class CommonDBPlugin : GenericPluginBase
    {
        public CommonDBPlugin()
            : base()
        {
            // The configuration is read inside the constructor, so it is loaded before any other
            // member of the instance can be called.
            ReadConfiguration(@"Databases\CommonDB\CommonDBPlugin.xml");
        }

        /// <summary>
        /// Real terminate
        /// </summary>
        protected override void RealTerminate()
        {

        }

        /// <summary>
        /// Real distribute
        /// </summary>
        protected override void RealDistribute(List<string> modifiedRoles, XmlDocument fullConfig, XmlDocument diffConfig)
        {

        }
    }
}
