using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Resources.Extensions;

namespace MelleTro.Core.Global.Utils
{
    /// <summary>
    /// A ResourceManager that finds every culture's resources in one assembly, as
    /// "baseName.culture.resources" beside the neutral "baseName.resources", instead of in
    /// satellite assemblies.
    /// </summary>
    public class SingleAssemblyResourceManager : ResourceManager
    {
        private readonly Dictionary<string, ResourceSet> resourceSets = new Dictionary<string, ResourceSet>();

        public SingleAssemblyResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
        {
        }

        /// <summary>
        /// A culture without its own resources gets those of its nearest parent that has them,
        /// down to the neutral ones. The files are read with the reader that understands the
        /// preserialized entries the build writes.
        /// </summary>
        protected override ResourceSet InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
        {
            lock (this.resourceSets)
            {
                ResourceSet resourceSet;
                if (!this.resourceSets.TryGetValue(culture.Name, out resourceSet))
                {
                    string name = culture.Equals(CultureInfo.InvariantCulture) ? this.BaseNameField : this.BaseNameField + "." + culture.Name;
                    Stream stream = this.MainAssembly.GetManifestResourceStream(name + ".resources");
                    if (stream != null)
                    {
                        resourceSet = new ResourceSet(new DeserializingResourceReader(stream));
                    }
                    else if (!culture.Equals(CultureInfo.InvariantCulture))
                    {
                        resourceSet = this.InternalGetResourceSet(culture.Parent, createIfNotExists, tryParents);
                    }
                    this.resourceSets[culture.Name] = resourceSet;
                }
                return resourceSet;
            }
        }
    }
}
