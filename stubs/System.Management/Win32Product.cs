// Stand-in for WMI's System.Management, covering the one query the uninstallers make:
// SELECT * FROM Win32_Product WHERE Name = '...'. The products are the entries under
// HKLM\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall (Name = DisplayName), and
// Uninstall deletes the entry. Under Mono the registry is kept in files: MONO_REGISTRY_PATH
// points it at a folder.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        internal const string UninstallKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        private static readonly Regex ProductByName = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+Win32_Product\s+WHERE\s+Name\s*=\s*'((?:[^'\\]|\\.)*)'\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _name;

        public ManagementObjectSearcher(string queryString)
        {
            var match = ProductByName.Match(queryString);
            // Any other query string throws here, whereas the System.Management searcher takes any
            // WQL query.
            if (!match.Success)
                throw new NotSupportedException("Only SELECT * FROM Win32_Product WHERE Name = '...' is supported: " + queryString);
            _name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
        }

        public ManagementObjectCollection Get()
        {
            var products = new List<ManagementObject>();
            using (var uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                if (uninstall != null)
                {
                    foreach (var productCode in uninstall.GetSubKeyNames())
                    {
                        using (var product = uninstall.OpenSubKey(productCode))
                        {
                            if (product?.GetValue("DisplayName") as string == _name)
                                products.Add(new ManagementObject(productCode, _name));
                        }
                    }
                }
            }
            return new ManagementObjectCollection(products);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One installed product, as Win32_Product.
    /// </summary>
    public class ManagementObject
    {
        private readonly string _productCode;
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(string productCode, string name)
        {
            _productCode = productCode;
            _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "Name", name } };
        }

        /// <summary>
        /// Only Name is held, so asking for any other Win32_Product property throws
        /// KeyNotFoundException, where WMI would give that property's value.
        /// </summary>
        public object this[string propertyName] => _properties[propertyName];

        /// <summary>
        /// Uninstall removes the product's entry and answers 0, WMI's code for success.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "Uninstall")
                throw new NotSupportedException("Win32_Product has no method " + methodName + " here");
            using (var uninstall = Registry.LocalMachine.OpenSubKey(ManagementObjectSearcher.UninstallKey, true))
                uninstall?.DeleteSubKeyTree(_productCode, false);
            // Answers 0 even when the key could not be opened or no entry existed, where Windows
            // Installer would report a failure code.
            return (uint)0;
        }
    }
}
