/*
 * Lists the name, version and license of each bundled third-party component as a Libraries model.
 */
using LANDETRO.Directory.UI.Models;

namespace LANDETRO.Directory.UI
{
    /// <summary>
    /// The third-party components that ship in the web application's bin folder.
    /// </summary>
    public static class ThirdPartyLibraries
    {
        public static Libraries Libraries
        {
            get
            {
                // Each get builds a new Libraries with five Component entries, so a caller
                // changing the array does not change what the next get returns.
                return new Libraries
                {
                    Components = new[]
                    {
                        new Component { Name = "ASP.NET MVC", Version = "5.2.6", License = "Microsoft .NET Library License" },
                        new Component { Name = "ASP.NET Web Pages", Version = "3.2.6", License = "Microsoft .NET Library License" },
                        new Component { Name = "ASP.NET Razor", Version = "3.2.6", License = "Microsoft .NET Library License" },
                        new Component { Name = "ASP.NET Web API", Version = "5.2.7", License = "Microsoft .NET Library License" },
                        new Component { Name = "Json.NET", Version = "13.0.3", License = "MIT" }
                    }
                };
            }
        }
    }
}
