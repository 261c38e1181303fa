/*
 * Returns a named configuration section as a Hashtable of key-value pairs.
 */
using System.Collections;

namespace Box.Utilities.Configuration
{
    public interface IConfigurationManagerWrapper
    {
        Hashtable GetSection(string sectionId);
    }
}
