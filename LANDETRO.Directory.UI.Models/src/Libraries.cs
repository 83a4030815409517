/*
 * Lists third-party components, each with a name, version, license text and license file.
 */
namespace LANDETRO.Directory.UI.Models
{
    public class Libraries
    {
        public Component[] Components;
    }

    public class Component
    {
        public string Name;
        public string Version;
        public string License;
        public string LicFile;
    }
}
