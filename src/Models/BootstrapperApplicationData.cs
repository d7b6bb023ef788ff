/*
 * Reads the manifest once, in the constructor, into a list of packages. Each WixPackageProperties
 * element becomes one Package with its id, name, version and codes copied from attributes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace EvteTo.Models
{
    /// <summary>
    /// The bundle's packages as Burn describes them in BootstrapperApplicationData.xml, which it
    /// writes beside the bootstrapper application.
    /// </summary>
    public class BootstrapperApplicationData
    {
        /// <summary>
        /// Elements are matched in this namespace; without it Elements would find none.
        /// </summary>
        private static readonly XNamespace ManifestNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        public class Package
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public string Version { get; set; }
            public string UpgradeCode { get; set; }
            public string ProductCode { get; set; }
            /// <summary>
            /// Not read from the manifest; it starts as Unknown for every package.
            /// </summary>
            public PackageState State { get; set; }
        }

        public class Bundle
        {
            /// <summary>
            /// In the bundle's order.
            /// </summary>
            public List<Package> Packages { get; set; }
        }

        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        public Bundle Data { get; private set; }

        public BootstrapperApplicationData(string path)
        {
            // XDocument.Load throws on a missing or malformed file, and the exception leaves the
            // constructor.
            XElement root = XDocument.Load(path).Root;
            // The (string) casts give null for a missing attribute instead of throwing, so a
            // package can have null fields.
            Data = new Bundle
            {
                Packages = root.Elements(ManifestNamespace + "WixPackageProperties").Select(p => new Package
                {
                    Id = (string)p.Attribute("Package"),
                    DisplayName = (string)p.Attribute("DisplayName"),
                    Version = (string)p.Attribute("Version"),
                    UpgradeCode = (string)p.Attribute("UpgradeCode"),
                    ProductCode = (string)p.Attribute("ProductCode"),
                    State = PackageState.Unknown
                }).ToList()
            };
        }
    }
}
