/*
 * Returns a named configuration section cast to Hashtable; a section of any other type makes the
 * cast throw.
 */
using System.Collections;
using System.Configuration;

namespace Box.Utilities.Configuration
{
    public class ConfigurationManagerWrapper : IConfigurationManagerWrapper
    {
        public Hashtable GetSection(string sectionId)
        {
            return (Hashtable)ConfigurationManager.GetSection(sectionId);
        }
    }
}
