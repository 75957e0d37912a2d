// Stand-in for Microsoft.Web.Administration. IIS is a host program that doesn't run here, and the
// package isn't served. This plain stand-in reads and writes IIS's own configuration file,
// %windir%\System32\inetsrv\config\applicationHost.config, with only what XmlDaWrapperInstaller
// calls: application pools, sites and their applications.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private readonly string path;
        private readonly XDocument document;

        public ServerManager()
        {
            path = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? string.Empty, "System32", "inetsrv", "config", "applicationHost.config");
            document = XDocument.Load(path);
            XElement host = document.Root.Element("system.applicationHost");
            ApplicationPools = new ApplicationPoolCollection(host.Element("applicationPools"));
            Sites = new SiteCollection(host.Element("sites"));
        }

        public ApplicationPoolCollection ApplicationPools { get; private set; }

        public SiteCollection Sites { get; private set; }

        public void CommitChanges()
        {
            document.Save(path);
        }

        // The file is read whole when the manager is made and written by CommitChanges: no handle
        // stays open.
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The child elements of one configuration element, looked up by an attribute; IIS compares
    /// names and paths without regard to case.
    /// </summary>
    public abstract class ElementCollection<T> : IEnumerable<T>
    {
        protected readonly XElement Parent;
        private readonly string elementName;
        private readonly Func<XElement, T> create;

        internal ElementCollection(XElement parent, string elementName, Func<XElement, T> create)
        {
            Parent = parent;
            this.elementName = elementName;
            this.create = create;
        }

        protected T Find(string attribute, string value)
        {
            XElement found = Parent.Elements(elementName).FirstOrDefault(e => string.Equals((string)e.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase));
            return found == null ? default(T) : create(found);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Parent.Elements(elementName).Select(create).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class ApplicationPoolCollection : ElementCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement parent) : base(parent, "add", e => new ApplicationPool(e))
        {
        }

        public ApplicationPool this[string name]
        {
            get { return Find("name", name); }
        }

        public ApplicationPool Add(string name)
        {
            XElement element = new XElement("add", new XAttribute("name", name));
            Parent.Add(element);
            return new ApplicationPool(element);
        }
    }

    public sealed class ApplicationPool
    {
        private readonly XElement element;

        internal ApplicationPool(XElement element)
        {
            this.element = element;
        }

        public string Name
        {
            // Read-only in this stub, unlike the library, whose Name can also be set.
            get { return (string)element.Attribute("name"); }
        }

        public bool Enable32BitAppOnWin64
        {
            // Write-only in this stub, which only sets the attribute on the pool's element; the
            // library's property can also be read.
            set { element.SetAttributeValue("enable32BitAppOnWin64", value); }
        }
    }

    public sealed class SiteCollection : ElementCollection<Site>
    {
        internal SiteCollection(XElement parent) : base(parent, "site", e => new Site(e))
        {
        }

        public Site this[string name]
        {
            get { return Find("name", name); }
        }
    }

    public sealed class Site
    {
        private readonly XElement element;

        internal Site(XElement element)
        {
            this.element = element;
        }

        public long Id
        {
            get { return (long)element.Attribute("id"); }
        }

        public string Name
        {
            get { return (string)element.Attribute("name"); }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(element); }
        }
    }

    public sealed class ApplicationCollection : ElementCollection<Application>
    {
        internal ApplicationCollection(XElement parent) : base(parent, "application", e => new Application(e))
        {
        }

        /// <summary>
        /// An application's path starts with a slash; a name without it means the same path.
        /// </summary>
        public Application this[string path]
        {
            get { return Find("path", "/" + path.TrimStart('/')); }
        }
    }

    public sealed class Application
    {
        private readonly XElement element;

        internal Application(XElement element)
        {
            this.element = element;
        }

        public string ApplicationPoolName
        {
            // Write-only in this stub, which only sets the application element's applicationPool
            // attribute; the library's property can also be read.
            set { element.SetAttributeValue("applicationPool", value); }
        }
    }
}
