// Stand-in for WMI's System.Management (Mono's throws NotImplementedException): only the types and
// members the monitor calls. A searcher parses the WQL forms the providers use,
// SELECT <list> FROM <class> [WHERE <property> = 'text' | = number | LIKE '%text'], and answers
// from the rows WmiClasses builds for the class.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex s_wql = new Regex(
            @"^\s*SELECT\s+.+?\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*(?<op>=|LIKE)\s*(?:'(?<text>(?:[^'\\]|\\.)*)'|(?<number>\d+)))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public ManagementObjectSearcher(string queryString)
        {
            Query = new ObjectQuery(queryString);
        }

        public ObjectQuery Query { get; private set; }

        public ManagementObjectCollection Get()
        {
            var match = s_wql.Match(Query.QueryString);
            if (!match.Success)
                throw new ManagementException("Invalid query");

            Func<IEnumerable<ManagementObject>> rows;
            if (!WmiClasses.All.TryGetValue(match.Groups["class"].Value, out rows))
                throw new ManagementException("Invalid class");

            var result = rows();
            if (match.Groups["property"].Success)
            {
                var property = match.Groups["property"].Value;
                result = result.Where(row => Matches(row.Find(property), match));
            }

            return new ManagementObjectCollection(result.ToList());
        }

        public void Dispose()
        {
        }

        private static bool Matches(object value, Match match)
        {
            if (value == null)
                return false;

            if (match.Groups["number"].Success)
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture) == decimal.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);

            var text = Regex.Replace(match.Groups["text"].Value, @"\\(.)", "$1");
            var actual = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!match.Groups["op"].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase))
                return string.Equals(actual, text, StringComparison.OrdinalIgnoreCase);

            // Only % and _ act as wildcards in this stub, and every other character, including [
            // and ], matches itself, whereas WQL's LIKE also treats [ ] as a character set.
            var pattern = string.Concat(text.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString())));
            return Regex.IsMatch(actual, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly IDictionary<string, object> _properties;
        private readonly Func<string, object[], uint> _methods;

        /// <summary>
        /// An unbound object: it has no properties and no methods.
        /// </summary>
        public ManagementObject() : this(new Dictionary<string, object>(), null)
        {
        }

        internal ManagementObject(IDictionary<string, object> properties, Func<string, object[], uint> methods)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
            _methods = methods;
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!_properties.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found");
            return value;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (_methods == null)
                throw new ManagementException("Not found");
            return _methods(methodName, args);
        }

        internal object Find(string propertyName)
        {
            object value;
            return _properties.TryGetValue(propertyName, out value) ? value : null;
        }

        public override string ToString()
        {
            return string.Join(",", _properties.Select(p => p.Key + "=" + p.Value));
        }
    }
}
