// Stand-in for MAUI's runtime XAML loading (LoadFromXaml): builds the elements of a .xaml file embedded in the app,
// sets their properties, wires their events to the page's handlers and names them for FindByName.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.Maui.Controls.Xaml
{
    /// <summary>
    /// Builds a page from its embedded XAML by reflection. Unlike MAUI's loader, it understands
    /// only the {x:Type} markup extension and converts attribute text with Enum.Parse or
    /// Convert.ChangeType instead of type converters. So bindings, resources and values such as
    /// colours or thicknesses do not load as in MAUI.
    /// </summary>
    public static class Extensions
    {
        const string MauiNs = "http://schemas.microsoft.com/dotnet/2021/maui";
        const string XamlNs = "http://schemas.microsoft.com/winfx/2009/xaml";

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType) where TXaml : notnull
        {
            var asm = callingType.Assembly;
            foreach (var name in asm.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
            {
                using var stream = asm.GetManifestResourceStream(name)!;
                var doc = XDocument.Load(stream);
                if ((string?)doc.Root!.Attribute(XName.Get("Class", XamlNs)) != callingType.FullName) continue;
                Apply(view, doc.Root, view, asm);
                return view;
            }
            throw new InvalidOperationException($"No XAML resource holds x:Class=\"{callingType.FullName}\".");
        }

        static void Apply(object target, XElement element, object root, Assembly asm)
        {
            foreach (var attr in element.Attributes())
            {
                if (attr.IsNamespaceDeclaration) continue;
                if (attr.Name.NamespaceName == XamlNs)
                {
                    if (attr.Name.LocalName == "Name" && root is Element scope) scope.Names[attr.Value] = target;
                    continue;
                }
                var type = target.GetType();
                if (type.GetEvent(attr.Name.LocalName) is { } ev)
                {
                    var handler = root.GetType().GetMethod(attr.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
                    ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType!, root, handler));
                }
                else if (type.GetProperty(attr.Name.LocalName) is { } prop)
                {
                    prop.SetValue(target, Convert(attr.Value, prop.PropertyType, element, asm));
                }
            }

            foreach (var child in element.Elements())
            {
                var dot = child.Name.LocalName.IndexOf('.');
                if (dot > 0)
                {
                    var prop = target.GetType().GetProperty(child.Name.LocalName[(dot + 1)..])!;
                    foreach (var item in child.Elements()) Assign(target, prop, Create(item, root, asm));
                    continue;
                }
                var content = target.GetType().GetCustomAttribute<ContentPropertyAttribute>()?.Name
                    ?? throw new InvalidOperationException($"{target.GetType().Name} takes no content.");
                Assign(target, target.GetType().GetProperty(content)!, Create(child, root, asm));
            }
        }

        static object Create(XElement element, object root, Assembly asm)
        {
            var obj = Activator.CreateInstance(Resolve(element.Name.NamespaceName, element.Name.LocalName, asm))!;
            if (obj is Element e && root is Element parent) e.Parent = parent;
            Apply(obj, element, root, asm);
            return obj;
        }

        static void Assign(object target, PropertyInfo prop, object value)
        {
            if (prop.GetValue(target) is IList list && !prop.CanWrite) list.Add(value);
            else if (prop.GetValue(target) is IList existing && value is not IList) existing.Add(value);
            else prop.SetValue(target, value);
        }

        static Type Resolve(string ns, string name, Assembly asm)
        {
            if (ns == MauiNs) return typeof(Element).Assembly.GetType("Microsoft.Maui.Controls." + name, throwOnError: true)!;
            if (!ns.StartsWith("clr-namespace:", StringComparison.Ordinal)) throw new InvalidOperationException($"Unknown XAML namespace {ns}.");
            var parts = ns["clr-namespace:".Length..].Split(';');
            var full = parts[0] + "." + name;
            // The assembly named in the XAML may be one whose types this host carries itself.
            return asm.GetType(full) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).FirstOrDefault(t => t is not null)
                ?? throw new InvalidOperationException($"XAML type {full} not found.");
        }

        static object? Convert(string value, Type type, XElement element, Assembly asm)
        {
            if (value.StartsWith("{x:Type ", StringComparison.Ordinal))
            {
                var qualified = value["{x:Type ".Length..^1].Trim();
                var colon = qualified.IndexOf(':');
                var ns = colon > 0 ? element.GetNamespaceOfPrefix(qualified[..colon])!.NamespaceName : MauiNs;
                return Resolve(ns, qualified[(colon + 1)..], asm);
            }
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string) || target == typeof(object)) return value;
            if (target.IsEnum) return Enum.Parse(target, value, ignoreCase: true);
            return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
