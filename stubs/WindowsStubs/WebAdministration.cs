/*
 * Stand-in for Microsoft.Web.Administration (the IIS configuration API), which is not served here.
 * It keeps sites, bindings, applications, application pools and location sections in an
 * applicationHost.config-style XML file: IIS_APPLICATIONHOST_CONFIG names it, by default
 * applicationHost.config in the temp folder. Each new ServerManager reads the file and
 * CommitChanges writes it. Only the members that the installer calls exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Only Integrated exists here; the real enum also has Classic.
    /// </summary>
    public enum ManagedPipelineMode { Integrated = 0 }
    public enum StartMode { AlwaysRunning = 1 }
    public enum ProcessModelIdentityType { LocalSystem = 0 }
    [Flags]
    public enum SslFlags { None = 0 }

    public sealed class ServerManager : IDisposable
    {
        private readonly string _path = Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG") ?? Path.Combine(Path.GetTempPath(), "applicationHost.config");
        private readonly XDocument _doc;

        public ServerManager()
        {
            _doc = File.Exists(_path) ? XDocument.Load(_path) : new XDocument(new XElement("configuration"));
            var host = Child(_doc.Root, "system.applicationHost");
            Sites = new SiteCollection(Child(host, "sites"));
            ApplicationPools = new ApplicationPoolCollection(Child(host, "applicationPools"));
        }

        public SiteCollection Sites { get; }
        public ApplicationPoolCollection ApplicationPools { get; }

        public void CommitChanges() => _doc.Save(_path);

        public Configuration GetApplicationHostConfiguration() => new Configuration(_doc.Root);

        /// <summary>
        /// Does nothing here, since the file is only read in the constructor and written by
        /// CommitChanges.
        /// </summary>
        public void Dispose() { }

        internal static XElement Child(XElement parent, string name)
        {
            var child = parent.Element(name);
            if (child == null)
                parent.Add(child = new XElement(name));
            return child;
        }
    }

    public abstract class ConfigurationElement
    {
        internal ConfigurationElement(XElement element) { Element = element; }
        internal XElement Element { get; }
        protected string Get(string name) => (string)Element.Attribute(name);
        protected void Set(string name, object value) => Element.SetAttributeValue(name, value);
    }

    public abstract class ElementCollection<T> : IEnumerable<T>
    {
        internal ElementCollection(XElement parent, string name, Func<XElement, T> wrap) { Parent = parent; Name = name; Wrap = wrap; }
        internal XElement Parent { get; }
        internal string Name { get; }
        internal Func<XElement, T> Wrap { get; }
        public T this[string name] => Parent.Elements(Name).Where(e => (string)e.Attribute("name") == name).Select(Wrap).FirstOrDefault();
        public IEnumerator<T> GetEnumerator() => Parent.Elements(Name).Select(Wrap).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class SiteCollection : ElementCollection<Site>
    {
        internal SiteCollection(XElement parent) : base(parent, "site", e => new Site(e)) { }

        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash, string certificateStoreName, SslFlags sslFlags)
        {
            if (this[name] != null)
                throw new ArgumentException($"Cannot add duplicate site '{name}'.");
            int id = Parent.Elements(Name).Select(e => (int?)e.Attribute("id") ?? 0).DefaultIfEmpty(0).Max() + 1;
            var element = new XElement(Name, new XAttribute("name", name), new XAttribute("id", id),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))));
            Parent.Add(element);
            var site = new Site(element);
            var binding = site.Bindings.CreateElement();
            binding.Protocol = "https";
            binding.BindingInformation = bindingInformation;
            binding.CertificateHash = certificateHash;
            binding.CertificateStoreName = certificateStoreName;
            binding.SslFlags = sslFlags;
            site.Bindings.Add(binding);
            return site;
        }

        public void Remove(Site site)
        {
            if (site == null)
                throw new ArgumentNullException(nameof(site));
            site.Element.Remove();
        }
    }

    public sealed class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element) { }
        public string Name => Get("name");
        public BindingCollection Bindings => new BindingCollection(ServerManager.Child(Element, "bindings"));
        public IEnumerable<Application> Applications => Element.Elements("application").Select(e => new Application(e)).ToList();
        public ApplicationDefaults ApplicationDefaults => new ApplicationDefaults(ServerManager.Child(Element, "applicationDefaults"));
        /// <summary>
        /// Only writes a state attribute here; the real Start makes IIS start serving the site.
        /// </summary>
        public void Start() => Set("state", "Started");
    }

    public sealed class BindingCollection : ElementCollection<Binding>
    {
        internal BindingCollection(XElement parent) : base(parent, "binding", e => new Binding(e)) { }
        public Binding CreateElement() => new Binding(new XElement(Name));
        public void Add(Binding binding) => Parent.Add(binding.Element);
        public void Remove(Binding binding) => binding.Element.Remove();
    }

    public sealed class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element) { }
        public string Protocol { get => Get("protocol"); set => Set("protocol", value); }
        public string BindingInformation { get => Get("bindingInformation"); set => Set("bindingInformation", value); }
        public byte[] CertificateHash
        {
            get => Get("certificateHash") is string hex ? Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray() : null;
            set => Set("certificateHash", value == null ? null : BitConverter.ToString(value).Replace("-", ""));
        }
        public string CertificateStoreName { get => Get("certificateStoreName"); set => Set("certificateStoreName", value); }
        internal SslFlags SslFlags { set => Set("sslFlags", (int)value); }
    }

    public sealed class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element) { }
        public string ApplicationPoolName { get => Get("applicationPool"); set => Set("applicationPool", value); }
    }

    public sealed class ApplicationDefaults : ConfigurationElement
    {
        internal ApplicationDefaults(XElement element) : base(element) { }
        public string ApplicationPoolName { get => Get("applicationPool"); set => Set("applicationPool", value); }
    }

    public sealed class ApplicationPoolCollection : ElementCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement parent) : base(parent, "add", e => new ApplicationPool(e)) { }

        public ApplicationPool Add(string name)
        {
            var element = new XElement(Name, new XAttribute("name", name));
            Parent.Add(element);
            return new ApplicationPool(element);
        }
    }

    public sealed class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element) { }
        public string Name => Get("name");
        public string ManagedRuntimeVersion { get => Get("managedRuntimeVersion"); set => Set("managedRuntimeVersion", value); }
        /// <summary>
        /// Reading a value that was never set throws here, because Enum.Parse gets null; the real
        /// API returns the schema default.
        /// </summary>
        public ManagedPipelineMode ManagedPipelineMode { get => (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), Get("managedPipelineMode")); set => Set("managedPipelineMode", value); }
        public StartMode StartMode { get => (StartMode)Enum.Parse(typeof(StartMode), Get("startMode")); set => Set("startMode", value); }
        public ApplicationPoolProcessModel ProcessModel => new ApplicationPoolProcessModel(ServerManager.Child(Element, "processModel"));
        /// <summary>
        /// Only stamps a time attribute here; the real Recycle restarts the pool's worker
        /// processes.
        /// </summary>
        public void Recycle() => Set("recycled", DateTime.Now.ToString("o"));
    }

    public sealed class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element) { }
        public ProcessModelIdentityType IdentityType { get => (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), Get("identityType")); set => Set("identityType", value); }
    }

    public sealed class Configuration
    {
        private readonly XElement _root;
        internal Configuration(XElement root) { _root = root; }

        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            var location = _root.Elements("location").FirstOrDefault(e => (string)e.Attribute("path") == locationPath);
            if (location == null)
                _root.Add(location = new XElement("location", new XAttribute("path", locationPath)));
            var element = location;
            foreach (var part in sectionPath.Split('/'))
                element = ServerManager.Child(element, part);
            return new ConfigurationSection(element);
        }
    }

    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element) { }
        public object this[string attributeName]
        {
            // Values come back as strings here, such as "true"; the real API returns them typed by
            // the IIS schema, for example a bool for enabled.
            get => Get(attributeName);
            set => Set(attributeName, value is bool b ? (b ? "true" : "false") : value);
        }
    }
}
