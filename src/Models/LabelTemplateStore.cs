/*
 * Keeps the user's saved label templates in a JSON file under the local application data folder,
 * and merges them with a fixed set of built-in layouts to form the catalog. The static constructor
 * loads the file the first time the class is used. Loading then detaches any saved entry that
 * reuses a built-in Id: it drops the entry if it still matches the factory name and graphic, or
 * gives it a fresh Guid Id otherwise, and writes the result back. Built-in templates are rebuilt
 * as new objects on every call; each one pairs an SVG background, encoded as a data URI, with
 * positioned text, price and barcode elements. Each SVG's data-layout attribute is the marker the
 * factory-copy check searches for, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveRo.Models
{
    /// <summary>
    /// All state is static, so every caller in the process shares one SavedTemplates list and one
    /// file path.
    /// </summary>
    public static class LabelTemplateStore
    {
        /// <summary>
        /// Resolved once per process by combining the file name with the per-user local application
        /// data folder. Static initializers run before the static constructor body, so LoadFromDisk
        /// always sees this path already set.
        /// </summary>
        private static readonly string SaveFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "pelvaza_label_templates.json");

        /// <summary>
        /// Holds only the user's saved templates, never the built-ins, which GetCatalog adds on its
        /// own. The list starts empty, so a missing or unreadable file leaves a catalog of
        /// built-ins alone. The setter lets callers replace the whole list, and SaveToDisk writes
        /// whatever list is current.
        /// </summary>
        public static List<LabelTemplate> SavedTemplates { get; set; } = new();

        /// <summary>
        /// Runs once, before the first access to any member, so SavedTemplates already holds the
        /// file's contents when callers first read it.
        /// </summary>
        static LabelTemplateStore() => LoadFromDisk();

        /// <summary>
        /// Public so the list can be reloaded later. A successful reload replaces SavedTemplates
        /// entirely with the file's contents, discarding in-memory changes that SaveToDisk has not
        /// yet written.
        /// </summary>
        public static void LoadFromDisk()
        {
            // A failure to read or parse the file is swallowed before SavedTemplates is
            // reassigned, so the previous list stays in place and callers get no signal.
            try
            {
                // With no file yet there is nothing to load, and the initial empty list remains.
                if (System.IO.File.Exists(SaveFilePath))
                {
                    var json = System.IO.File.ReadAllText(SaveFilePath);
                    // A file whose JSON is the literal null deserializes to null rather than
                    // throwing; the check below turns that case into a no-op.
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<List<LabelTemplate>>(json);
                    if (loaded != null)
                    {
                        // Assigned before detaching because DetachFactoryCopies works directly on
                        // SavedTemplates; it must see the freshly loaded list, not the old one.
                        SavedTemplates = loaded;
                        // The file is rewritten only when something was removed or re-keyed, so
                        // this migration runs once. After the save no saved entry carries a
                        // built-in Id, and later loads get false here.
                        if (DetachFactoryCopies())
                            SaveToDisk();
                    }
                }
            }
            catch { /* ignore first-run / migration failures */ }
        }

        /// <summary>
        /// Rebuilds every built-in template, including escaping each SVG, on every call, then
        /// compares Ids with ordinal equality. A null or empty Id returns false before anything is
        /// built. Example: "builtin-indirim" gives true, and the Guid Id of a detached copy gives
        /// false.
        /// </summary>
        public static bool IsBuiltIn(string id) =>
            !string.IsNullOrEmpty(id) && GetBuiltInTemplates().Any(t => t.Id == id);

        /// <summary>
        /// Returns a new list on each call: all built-ins first, in GetBuiltInTemplates order, then
        /// saved templates in the order they are stored.
        /// </summary>
        public static List<LabelTemplate> GetCatalog()
        {
            var builtin = GetBuiltInTemplates();
            // An ordinal set, so the filter below matches IsBuiltIn's plain == comparison exactly.
            var builtinIds = builtin.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
            // Saved entries with a null or empty Id count as custom and are kept. Any saved entry
            // that still carries a built-in Id is hidden, so each built-in appears once, in its
            // current factory form.
            var custom = SavedTemplates
                .Where(t => string.IsNullOrEmpty(t.Id) || !builtinIds.Contains(t.Id))
                .ToList();
            // The built-ins here are fresh objects, but the custom items are the same instances
            // held in SavedTemplates. Editing one of them changes the stored list, which
            // SaveToDisk will then write.
            return builtin.Concat(custom).ToList();
        }

        /// <summary>
        /// Disk templates that carry a built-in Id and are unchanged copies of the factory
        /// layout (same name and packaged graphic) are dropped so the current built-in template
        /// is used. Edited layouts get a new Id so Catalog edits never overwrite factory defaults.
        /// </summary>
        private static bool DetachFactoryCopies()
        {
            // Despite its name this is the plain built-in list, searched linearly once per saved
            // template.
            var factoryById = GetBuiltInTemplates();
            // Reports whether SavedTemplates was altered, which tells LoadFromDisk whether to
            // rewrite the file.
            bool changed = false;
            // Iterates over a snapshot copy because the loop removes items from SavedTemplates,
            // which would otherwise invalidate the enumerator.
            foreach (var saved in SavedTemplates.ToList())
            {
                // Ordinal Id match. A saved template whose Id is null, empty or a Guid finds no
                // factory entry and is left untouched.
                var factory = factoryById.FirstOrDefault(b => b.Id == saved.Id);
                if (factory == null)
                    continue;

                // A missing design becomes an empty string so Contains can run on it. An empty
                // string never contains a marker, so such a copy counts as edited and gets a new
                // Id.
                var design = saved.DesignImageUrl ?? "";
                // Both the name, compared case-insensitively under the current culture, and the
                // packaged graphic must match; changing either makes the copy count as edited.
                // Example: a saved "builtin-cok-satan" named "ÇOK SATAN" with the cok-satan-v1
                // graphic is dropped, while the same entry renamed "Çok Satan Özel" is re-keyed.
                bool sameAsFactory =
                    string.Equals(saved.Name, factory.Name, StringComparison.CurrentCultureIgnoreCase)
                    && IsPackagedGraphic(factory, design);

                if (sameAsFactory)
                {
                    // The dropped copy disappears from SavedTemplates, and GetCatalog then shows
                    // only the current built-in for that Id.
                    SavedTemplates.Remove(saved);
                }
                else
                {
                    // Re-keying turns the edited copy into an ordinary custom template. GetCatalog
                    // lists it after the built-ins, and it no longer shares an Id with a factory
                    // entry. Duplicates carrying the same built-in Id each get their own Guid.
                    saved.Id = Guid.NewGuid().ToString();
                }

                // Set in both branches, so any saved template with a built-in Id causes a rewrite.
                changed = true;
            }

            // False when no saved template had a built-in Id, including when the list is empty.
            return changed;
        }

        /// <summary>
        /// Writes the full SavedTemplates list over the previous file contents. Built-ins are never
        /// written because they are not in this list.
        /// </summary>
        public static void SaveToDisk()
        {
            // Serialization and write errors are swallowed. The caller gets no signal, and the
            // in-memory list still holds the unsaved changes.
            try
            {
                // Uses default serializer options, which LoadFromDisk also uses when reading, so
                // property names round-trip unchanged.
                var json = System.Text.Json.JsonSerializer.Serialize(SavedTemplates);
                System.IO.File.WriteAllText(SaveFilePath, json);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Each call builds fresh objects, so a caller may change a returned template without
        /// affecting later calls or the catalog. The order of the returned list is the order the
        /// catalog shows.
        /// </summary>
        public static List<LabelTemplate> GetBuiltInTemplates()
        {
            var list = new List<LabelTemplate>();

            // The first layout is built inline. Its element coordinates share the 80 by 38 space
            // of its SVG viewBox, as do those of all the 80 by 38 layouts that follow.
            var model1 = new LabelTemplate
            {
                Id = "builtin-sari-kirmizi-pro",
                Name = "Sarı-Kırmızı Profesyonel",
                Width = 80,
                Height = 38,
                DesignImageUrl = SariKirmiziGraphicsDataUri(),
                ExampleImageUrl = "",
                Background = new LabelBackground { IsActive = false }
            };

            // Name and Description pass a field name with empty static text. The fixed captions
            // below do the reverse: empty field name, literal text.
            model1.Elements.Add(Text("Name", "", 11, 1.5, 33.5, 6.6, "Arial Black, Arial", 13, true, "#1a1a1a", "left"));
            model1.Elements.Add(Text("Description", "", 11, 8.2, 30, 4, "Arial", 5.6, false, "#4a4a4a", "left"));
            // This caption sits over the red block in the top right of the graphic, hence the
            // white text.
            model1.Elements.Add(Text("", "SATIŞ FİYATI", 54.2, 1, 24, 3.2, "Arial", 6.2, true, "#ffffff", "center"));
            // Built inline rather than through the Price helper because it needs FontSize 22 and
            // FractionFontSize 12.5 instead of the helper's 20 and 11.
            model1.Elements.Add(new LabelElement
            {
                Type = LabelElementType.Price,
                FieldName = "SalePrice",
                StaticText = "",
                X = 46.8, Y = 4.2, Width = 31.6, Height = 14.6,
                FontFamily = "Arial Black, Arial", FontSize = 22, FractionFontSize = 12.5,
                IsBold = true, TextAlign = "center", Color = "#ffffff",
                BackgroundColor = "transparent", ZIndex = 3
            });
            // Sets the same properties the Barcode helper would for these coordinates.
            model1.Elements.Add(new LabelElement
            {
                Type = LabelElementType.Barcode,
                FieldName = "Barcode",
                StaticText = "",
                X = 2.2, Y = 15.2, Width = 28.6, Height = 15.4,
                Color = "#000000", BackgroundColor = "transparent", ZIndex = 3
            });
            // Three caption/value column pairs. Each caption sits at Y 21.5 with height 3.3, and
            // its value starts directly below at 24.8 (21.5 + 3.3), sharing the caption's X and
            // width.
            model1.Elements.Add(Text("", "Birim Fiyatı", 33, 21.5, 17.4, 3.3, "Arial", 4.5, false, "#333333", "center"));
            // Column widths add up across the row: 33 + 17.4 = 50.4, just short of the next column
            // at 51.2, and 51.2 + 13.6 = 64.8, just short of 65.6.
            model1.Elements.Add(Text("UnitPrice", "", 33, 24.8, 17.4, 5.4, "Arial", 6.8, true, "#1a1a1a", "center"));
            model1.Elements.Add(Text("", "KDV Dahildir", 51.2, 21.5, 13.6, 3.3, "Arial", 4.3, false, "#333333", "center"));
            model1.Elements.Add(Text("VatRate", "", 51.2, 24.8, 13.6, 5.4, "Arial", 7.6, true, "#1a1a1a", "center"));
            model1.Elements.Add(Text("", "Menşei", 65.6, 21.5, 12.6, 3.3, "Arial", 4.5, false, "#333333", "center"));
            model1.Elements.Add(Text("Origin", "", 65.6, 24.8, 12.6, 5.4, "Arial", 6.8, true, "#1a1a1a", "center"));

            // Footer: compact inline format (Ürün Kodu: ... | Fiyat Değişiklik Tarihi: ...) — no section header.
            model1.Elements.Add(Text("", "Ürün Kodu:", 3.4, 32.2, 13.2, 4.4, "Arial", 4.3, false, "#1a1a1a", "left"));
            // Each footer value starts where its caption ends: 3.4 + 13.2 = 16.6.
            model1.Elements.Add(Text("ProductCode", "", 16.6, 32.2, 11.4, 4.4, "Arial", 4.3, true, "#1a1a1a", "left"));
            model1.Elements.Add(Text("", "|", 28.2, 32.2, 2.4, 4.4, "Arial", 4.3, false, "#b0b0b0", "center"));
            // This caption uses 4.1 instead of 4.3 to fit its longer text. It spans 31.2 to 57.6,
            // and the value that follows starts at 57.8 and ends at 76.2.
            model1.Elements.Add(Text("", "Fiyat Değişiklik Tarihi:", 31.2, 32.2, 26.4, 4.4, "Arial", 4.1, false, "#1a1a1a", "left"));
            model1.Elements.Add(Text("PriceChangeDate", "", 57.8, 32.2, 18.4, 4.4, "Arial", 4.3, true, "#1a1a1a", "left"));

            // The catalog lists this layout first.
            list.Add(model1);
            // Each remaining layout comes from its own factory method. Every Id they use also
            // needs an entry in IsPackagedGraphic's switch; without one, a saved copy can never be
            // dropped and is always re-keyed.
            list.Add(SiyahAltinPremium());
            list.Add(IyiFiyat());
            list.Add(GunlukTaze());
            list.Add(KampanyaFirsati());
            list.Add(IndirimEtiketi());
            list.Add(CokSatan());
            list.Add(BordoKlasik());
            list.Add(KirmiziFirca());
            list.Add(SadeModern());
            list.Add(SadeFiyat52x35());
            return list;
        }

        /// <summary>
        /// Decides whether a saved design URI is the packaged graphic of a given built-in, using a
        /// plain ordinal substring search on the encoded URI with no decoding. The markers equal
        /// the data-layout values in the SVGs below. Uri.EscapeDataString leaves letters, digits
        /// and hyphens as they are, so each marker appears verbatim in the generated data URI.
        /// </summary>
        private static bool IsPackagedGraphic(LabelTemplate factory, string uri)
        {
            // One extra rule applies only to this Id: any URI containing the text "31.10" also
            // counts as its packaged graphic. It is tested before the marker.
            if (factory.Id == "builtin-sari-kirmizi-pro"
                && uri.Contains("31.10", StringComparison.Ordinal))
                return true;

            // Any Id not listed maps to null, so the method returns false for it.
            string? marker = factory.Id switch
            {
                "builtin-sari-kirmizi-pro" => "sari-kirmizi-v2",
                "builtin-siyah-altin-premium" => "premium-turk-kahvesi-v1",
                "builtin-iyi-fiyat" => "iyi-fiyat-v1",
                "builtin-gunluk-taze" => "gunluk-taze-v1",
                "builtin-kampanya-firsati" => "kampanya-firsati-v1",
                "builtin-indirim" => "indirim-v1",
                "builtin-cok-satan" => "cok-satan-v1",
                "builtin-bordo-klasik" => "bordo-klasik-v1",
                "builtin-kirmizi-firca" => "kirmizi-firca-v1",
                "builtin-sade-modern" => "sade-modern-v1",
                "builtin-sade-fiyat-52x35" => "sade-fiyat-52x35-v1",
                _ => null,
            };
            // Example: the output of IyiFiyatGraphicsDataUri contains "iyi-fiyat-v1", so for
            // builtin-iyi-fiyat this returns true. An uploaded image URI without that text returns
            // false.
            return marker != null && uri.Contains(marker, StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses the collection-initializer form: Elements = { ... } calls Add on the list the
        /// LabelTemplate already holds rather than assigning a new one, the same list that
        /// model1.Elements.Add fills above.
        /// </summary>
        private static LabelTemplate SiyahAltinPremium()
        {
            // Follows the first layout's set of elements and fields, shifted slightly, with
            // gold-toned caption and price colours and grey captions in the info row.
            return new LabelTemplate
            {
                Id = "builtin-siyah-altin-premium",
                Name = "Siyah-Altın Premium",
                Width = 80,
                Height = 38,
                DesignImageUrl = SiyahAltinGraphicsDataUri(),
                ExampleImageUrl = "",
                Background = new LabelBackground { IsActive = false },
                Elements =
                {
                    Text("Name", "", 8.4, 1.3, 29.5, 6.6, "Arial Black, Arial", 13, true, "#1a1a1a", "left"),
                    Text("Description", "", 8.4, 8, 28.5, 4, "Arial", 5.5, false, "#333333", "left"),
                    Text("", "SATIŞ FİYATI", 52.4, 0.9, 25.6, 3.2, "Arial", 6.2, true, "#F8E7A2", "center"),
                    new LabelElement
                    {
                        Type = LabelElementType.Price,
                        FieldName = "SalePrice",
                        StaticText = "",
                        X = 47.6, Y = 4.0, Width = 30.8, Height = 14.4,
                        FontFamily = "Arial Black, Arial", FontSize = 22, FractionFontSize = 12.5,
                        IsBold = true, TextAlign = "center", Color = "#F3D56A",
                        BackgroundColor = "transparent", ZIndex = 3
                    },
                    new LabelElement
                    {
                        Type = LabelElementType.Barcode,
                        FieldName = "Barcode",
                        StaticText = "",
                        X = 2.2, Y = 16.2, Width = 28.2, Height = 14.4,
                        Color = "#000000", BackgroundColor = "transparent", ZIndex = 3
                    },
                    Text("", "Birim Fiyatı", 32.2, 20.2, 17.2, 3.2, "Arial", 4.5, false, "#444444", "center"),
                    Text("UnitPrice", "", 32.2, 23.5, 17.2, 5.6, "Arial", 6.6, true, "#1a1a1a", "center"),
                    Text("", "KDV Dahildir", 50.2, 20.2, 13.8, 3.2, "Arial", 4.3, false, "#444444", "center"),
                    Text("VatRate", "", 50.2, 23.5, 13.8, 5.6, "Arial", 7.4, true, "#1a1a1a", "center"),
                    Text("", "Menşei", 64.8, 20.2, 13.2, 3.2, "Arial", 4.5, false, "#444444", "center"),
                    Text("Origin", "", 64.8, 23.5, 13.2, 5.6, "Arial", 6.6, true, "#1a1a1a", "center"),
                    Text("", "Ürün Kodu:", 3.2, 32.0, 13.0, 4.4, "Arial", 4.3, false, "#1a1a1a", "left"),
                    Text("ProductCode", "", 16.2, 32.0, 12.0, 4.4, "Arial", 4.3, true, "#1a1a1a", "left"),
                    Text("", "|", 28.4, 32.0, 2.2, 4.4, "Arial", 4.3, false, "#b0b0b0", "center"),
                    Text("", "Fiyat Değişiklik Tarihi:", 31.0, 32.0, 26.0, 4.4, "Arial", 4.1, false, "#1a1a1a", "left"),
                    Text("PriceChangeDate", "", 57.2, 32.0, 18.8, 4.4, "Arial", 4.3, true, "#1a1a1a", "left"),
                }
            };
        }

        /// <summary>
        /// Builds a text element from positional arguments. Every element built here has a
        /// transparent background and ZIndex 3. Colour comes before alignment in the parameter
        /// list, the opposite of the property order, so new calls must keep that order.
        /// </summary>
        private static LabelElement Text(string field, string staticText, double x, double y, double w, double h,
            string font, double size, bool bold, string color, string align) =>
            new LabelElement
            {
                Type = LabelElementType.Text,
                FieldName = field,
                StaticText = staticText,
                X = x, Y = y, Width = w, Height = h,
                FontFamily = font, FontSize = size, IsBold = bold,
                TextAlign = align, Color = color, BackgroundColor = "transparent", ZIndex = 3
            };

        /// <summary>
        /// Produces a background made only of shapes, divider lines and a border, with no product
        /// data. The drawing is clipped to a rounded rectangle so corner shapes do not spill past
        /// the label edge.
        /// </summary>
        private static string SariKirmiziGraphicsDataUri()
        {
            // The viewBox matches the template's 80 by 38 size, so SVG coordinates and element
            // coordinates share one space. The data-layout value is the marker IsPackagedGraphic
            // checks.
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""sari-kirmizi-v2"">
  <defs>
    <clipPath id=""label-clip""><rect width=""80"" height=""38"" rx=""1.5""/></clipPath>
  </defs>
  <g clip-path=""url(#label-clip)"">
    <rect width=""80"" height=""38"" fill=""#ffffff""/>
    <polygon points=""54,0 80,0 80,20.7 32.4,20.7"" fill=""#E10613""/>
    <polygon points=""0,4.8 6.8,0 10.4,0 3.0,13.6"" fill=""#FFCC00""/>
    <line x1=""32.2"" y1=""21.3"" x2=""32.2"" y2=""31.15"" stroke=""#c8c8c8"" stroke-width=""0.18""/>
    <line x1=""50.8"" y1=""21.3"" x2=""50.8"" y2=""31.15"" stroke=""#c8c8c8"" stroke-width=""0.18""/>
    <line x1=""65.2"" y1=""21.3"" x2=""65.2"" y2=""31.15"" stroke=""#c8c8c8"" stroke-width=""0.18""/>
    <line x1=""2.2"" y1=""31.45"" x2=""77.6"" y2=""31.45"" stroke=""#d0d0d0"" stroke-width=""0.16""/>
  </g>
  <rect x=""0.2"" y=""0.2"" width=""79.6"" height=""37.6"" rx=""1.5"" fill=""none"" stroke=""#d5d5d5"" stroke-width=""0.35""/>
</svg>";
            // Percent-escapes the whole SVG so quotes, spaces, # signs and Turkish letters can sit
            // inside the URI. EscapeDataString encodes non-ASCII characters as UTF-8 bytes, which
            // matches the charset the URI declares.
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// Defines a gold linear gradient once and reuses it for several shapes through url(#gold).
        /// </summary>
        private static string SiyahAltinGraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""premium-turk-kahvesi-v1"">
  <defs>
    <clipPath id=""kahve-clip""><rect width=""80"" height=""38"" rx=""1.6""/></clipPath>
    <linearGradient id=""gold"" x1=""0"" y1=""0"" x2=""1"" y2=""1"">
      <stop offset=""0"" stop-color=""#F8E7A1""/>
      <stop offset=""0.45"" stop-color=""#D4AF37""/>
      <stop offset=""1"" stop-color=""#8C6B16""/>
    </linearGradient>
  </defs>
  <g clip-path=""url(#kahve-clip)"">
    <rect width=""80"" height=""38"" fill=""#ffffff""/>
    <polygon points=""47.6,0 80,0 80,19.4 35.8,19.4"" fill=""#101010""/>
    <polygon points=""45.6,0 47.6,0 35.8,19.4 33.8,19.4"" fill=""url(#gold)""/>
    <polygon points=""0,2.4 2.7,0 5.0,0 1.6,11.8"" fill=""url(#gold)""/>
    <polygon points=""3.6,0 6.4,0 2.8,12.4 0.2,9.2"" fill=""url(#gold)""/>
    <circle cx=""43.6"" cy=""6.8"" r=""4.55"" fill=""url(#gold)""/>
    <circle cx=""43.6"" cy=""6.8"" r=""3.65"" fill=""#16120A""/>
    <circle cx=""43.6"" cy=""6.8"" r=""3.45"" fill=""none"" stroke=""#F3D56A"" stroke-width=""0.22""/>
    <path d=""M41.2,6.35 L41.9,4.85 L42.7,5.95 L43.6,4.45 L44.5,5.95 L45.3,4.85 L46.0,6.35 L45.7,7.15 L41.5,7.15 Z"" fill=""#F3D56A""/>
    <text x=""43.6"" y=""8.95"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""1.35"" font-weight=""700"" fill=""#F3D56A"">PREMIUM</text>
    <circle cx=""42.35"" cy=""9.55"" r=""0.22"" fill=""#F3D56A""/>
    <circle cx=""43.6"" cy=""9.55"" r=""0.22"" fill=""#F3D56A""/>
    <circle cx=""44.85"" cy=""9.55"" r=""0.22"" fill=""#F3D56A""/>
    <line x1=""31.4"" y1=""20.2"" x2=""31.4"" y2=""31.15"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""49.8"" y1=""20.2"" x2=""49.8"" y2=""31.15"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""64.4"" y1=""20.2"" x2=""64.4"" y2=""31.15"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""2.2"" y1=""31.35"" x2=""77.6"" y2=""31.35"" stroke=""#e4e4e4"" stroke-width=""0.15""/>
  </g>
  <rect x=""0.28"" y=""0.28"" width=""79.44"" height=""37.44"" rx=""1.6"" fill=""none"" stroke=""#C6A15A"" stroke-width=""0.45""/>
</svg>";
            // Encoded the same way as the other graphics. Changing the data-layout value means
            // changing the matching marker in IsPackagedGraphic too.
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// Built from the shared helpers. AddInfoRow adds the info row at X 31.2, Y 19.6, plus a
        /// footer at its default X of 2.4.
        /// </summary>
        private static LabelTemplate IyiFiyat()
        {
            var t = new LabelTemplate
            {
                Id = "builtin-iyi-fiyat",
                Name = "İyi Fiyat",
                Width = 80,
                Height = 38,
                DesignImageUrl = IyiFiyatGraphicsDataUri(),
                ExampleImageUrl = ""
            };
            // Setting the background after construction has the same effect as setting it in the
            // initializer, as the other layouts do.
            t.Background = new LabelBackground { IsActive = false };
            // Name and Description sit below the blue banner in this graphic, which spans Y 1.1 to
            // 7.8, so they start at 8.6 and 14.6.
            t.Elements.Add(Text("Name", "", 2, 8.6, 36, 6.2, "Arial Black, Arial", 12, true, "#1a1a1a", "left"));
            t.Elements.Add(Text("Description", "", 2, 14.6, 32, 3.6, "Arial", 5.2, false, "#444444", "left"));
            t.Elements.Add(Text("", "SATIŞ FİYATI", 50, 1, 28, 3.2, "Arial", 6, true, "#ffffff", "center"));
            // The Price helper fixes font sizes 20 and 11; only position, size and colour vary
            // between layouts.
            t.Elements.Add(Price(48.5, 4.2, 30, 13.6, "#ffffff"));
            t.Elements.Add(Barcode(2, 18.6, 28, 12.8));
            // Example: with x 31.2 the columns start at 31.2, 50.08 and 65.184 with widths 18.88,
            // 15.104 and 13.216.
            AddInfoRow(t, 31.2, 19.6);
            return t;
        }

        /// <summary>
        /// Elements start at X 23.6 to clear the green band on the left of its graphic, which is
        /// 22.6 wide. The footer is moved to the same X through AddInfoRow's footerX argument.
        /// </summary>
        private static LabelTemplate GunlukTaze()
        {
            var t = new LabelTemplate
            {
                Id = "builtin-gunluk-taze",
                Name = "Günlük Taze",
                Width = 80,
                Height = 38,
                DesignImageUrl = GunlukTazeGraphicsDataUri(),
                ExampleImageUrl = ""
            };
            t.Background = new LabelBackground { IsActive = false };
            t.Elements.Add(Text("Name", "", 23.6, 1.4, 25.5, 7.2, "Arial Black, Arial", 11, true, "#1a1a1a", "left"));
            t.Elements.Add(Text("Description", "", 23.6, 8.6, 22, 3.6, "Arial", 6.2, true, "#333333", "left"));
            t.Elements.Add(Text("", "SATIŞ FİYATI", 52.2, 1.2, 25.6, 3, "Arial", 5.6, true, "#ffffff", "center"));
            t.Elements.Add(Price(50.4, 4.2, 28.2, 12.6, "#ffffff"));
            t.Elements.Add(Barcode(23.4, 12.6, 24.2, 18));
            // With x 48.8 the panel is 29.6 wide, split into 11.84, 9.472 and 8.288. With footerX
            // 23.6, the date caption starts at 44.0 and the date value at 62.2.
            AddInfoRow(t, 48.8, 19.2, 23.6);
            return t;
        }

        /// <summary>
        /// Content starts at about X 17.6 to clear the yellow and red badge on the left of its
        /// graphic. The price is dark because it sits on a yellow panel.
        /// </summary>
        private static LabelTemplate KampanyaFirsati()
        {
            var t = new LabelTemplate
            {
                Id = "builtin-kampanya-firsati",
                Name = "Kampanya Fırsatı",
                Width = 80,
                Height = 38,
                DesignImageUrl = KampanyaFirsatiGraphicsDataUri(),
                ExampleImageUrl = ""
            };
            t.Background = new LabelBackground { IsActive = false };
            t.Elements.Add(Text("Name", "", 17.6, 1.2, 30, 6, "Arial Black, Arial", 9.5, true, "#1a1a1a", "left"));
            t.Elements.Add(Text("Description", "", 17.6, 7.2, 26, 3.4, "Arial", 5, false, "#444444", "left"));
            t.Elements.Add(Text("", "SATIŞ FİYATI", 52, 1.6, 26, 3, "Arial", 5.6, true, "#1a1a1a", "center"));
            t.Elements.Add(Price(48.8, 4.6, 30, 13, "#1a1a1a"));
            t.Elements.Add(Barcode(17.2, 16.4, 28.4, 14.6));
            // The barcode X of 17.2 doubles as the footer X, so the footer lines up with the
            // barcode's left edge.
            AddInfoRow(t, 47.6, 19.6, 17.2);
            return t;
        }

        /// <summary>
        /// The Id is "builtin-indirim", not a name derived from the method; IsPackagedGraphic and
        /// IsBuiltIn key only on the Id.
        /// </summary>
        private static LabelTemplate IndirimEtiketi()
        {
            var t = new LabelTemplate
            {
                Id = "builtin-indirim",
                Name = "İndirim",
                Width = 80,
                Height = 38,
                DesignImageUrl = IndirimGraphicsDataUri(),
                ExampleImageUrl = ""
            };
            t.Background = new LabelBackground { IsActive = false };
            t.Elements.Add(Text("Name", "", 15.4, 1.2, 33, 5.8, "Arial Black, Arial", 8.6, true, "#1a1a1a", "left"));
            t.Elements.Add(Text("Description", "", 15.4, 7, 22, 3.4, "Arial", 5.4, false, "#555555", "left"));
            t.Elements.Add(Text("", "SATIŞ FİYATI", 52.4, 1.6, 25.4, 3, "Arial", 5.4, true, "#ffffff", "center"));
            t.Elements.Add(Price(50.6, 4.6, 27.6, 12.4, "#ffffff"));
            t.Elements.Add(Barcode(15.2, 14.8, 26, 16.2));
            // With x 43.2 the panel is 35.2 wide, giving column widths 14.08, 11.264 and 9.856.
            AddInfoRow(t, 43.2, 19.2, 15.2);
            return t;
        }

        /// <summary>
        /// Shared price element used by most layouts. The first, second and last layouts build
        /// their price inline with other font sizes.
        /// </summary>
        private static LabelElement Price(double x, double y, double w, double h, string color) =>
            new LabelElement
            {
                Type = LabelElementType.Price,
                FieldName = "SalePrice",
                StaticText = "",
                X = x,
                Y = y,
                Width = w,
                Height = h,
                FontFamily = "Arial Black, Arial",
                FontSize = 20,
                FractionFontSize = 11,
                IsBold = true,
                TextAlign = "center",
                Color = color,
                BackgroundColor = "transparent",
                ZIndex = 3
            };

        /// <summary>
        /// Shared barcode element: black on a transparent background, bound to the Barcode field,
        /// with no font settings.
        /// </summary>
        private static LabelElement Barcode(double x, double y, double w, double h) =>
            new LabelElement
            {
                Type = LabelElementType.Barcode,
                FieldName = "Barcode",
                StaticText = "",
                X = x,
                Y = y,
                Width = w,
                Height = h,
                Color = "#000000",
                BackgroundColor = "transparent",
                ZIndex = 3
            };

        /// <summary>Keeps inner margins equal across layouts when the right panel width varies.</summary>
        private static void AddInfoRow(LabelTemplate template, double x, double y, double footerX = 2.4)
        {
            // Every info-row value and footer value ends at this fixed right edge, which assumes
            // an 80-wide template. The 52-wide layout therefore places its elements by hand.
            const double rightEdge = 78.4;
            // The panel is never narrower than 24. Example: x 31.2 gives 47.2, while x 56 would
            // give 22.4, which is raised to 24.
            double panelW = Math.Max(24, rightEdge - x);
            // The unit price gets 40 percent and VAT 32 percent; origin takes whatever is left.
            double unitW = panelW * 0.40;
            double vatW = panelW * 0.32;
            // Origin takes the remainder so the three columns always end exactly at rightEdge,
            // even after the clamp. Example with x 31.2: 31.2 + 18.88 + 15.104 + 13.216 = 78.4.
            // When the clamp applies, origin gets less than 28 percent, and its width stays
            // positive only while x is below 61.12 (78.4 minus 0.72 × 24).
            double originW = rightEdge - (x + unitW + vatW);

            // The columns sit side by side with no gaps; each X is the previous X plus the
            // previous width.
            double unitX = x;
            double vatX = unitX + unitW;
            double originX = vatX + vatW;

            // Captions fill y to y + 3 and values y + 3 to y + 8. The largest y any caller passes
            // is 19.6, so values end by 27.6, above the footer row at 32.2.
            template.Elements.Add(Text("", "Birim Fiyatı", unitX, y, unitW, 3, "Arial", 4.2, false, "#444444", "center"));
            template.Elements.Add(Text("UnitPrice", "", unitX, y + 3, unitW, 5, "Arial", 5.8, true, "#1a1a1a", "center"));
            template.Elements.Add(Text("", "KDV Dahildir", vatX, y, vatW, 3, "Arial", 4, false, "#444444", "center"));
            template.Elements.Add(Text("VatRate", "", vatX, y + 3, vatW, 5, "Arial", 6.6, true, "#1a1a1a", "center"));
            template.Elements.Add(Text("", "Menşei", originX, y, originW, 3, "Arial", 4.2, false, "#444444", "center"));
            template.Elements.Add(Text("Origin", "", originX, y + 3, originW, 5, "Arial", 5.8, true, "#1a1a1a", "center"));

            // Footer positions are relative to footerX: the code caption at footerX, the code
            // value at +11.2, the separator at +19.6 and the date caption at +20.4.
            double dateLabelOffset = 20.4;
            double dateLabelX = footerX + dateLabelOffset;
            double dateW = 18.2;
            // Caps where the date value may start. With the default footerX of 2.4, the caption
            // starts at 22.8 and the value at 41.0. The cap at 66 only takes effect when footerX
            // exceeds 27.4; the largest footerX passed in this class is 23.6, which gives 44.0 and
            // 62.2.
            double dateValueX = Math.Min(dateLabelX + dateW, 66.0);

            template.Elements.Add(Text("", "Ürün Kodu:", footerX, 32.2, 11.2, 4.2, "Arial", 4.0, false, "#1a1a1a", "left"));
            template.Elements.Add(Text("ProductCode", "", footerX + 11.2, 32.2, 8.4, 4.2, "Arial", 4.0, true, "#1a1a1a", "left"));
            template.Elements.Add(Text("", "|", footerX + 19.6, 32.2, 1.6, 4.2, "Arial", 4.0, false, "#b0b0b0", "center"));
            // The caption's width is the gap up to the value's start, so it would shrink if the
            // cap took effect.
            template.Elements.Add(Text("", "Fiyat Değişiklik Tarihi:", dateLabelX, 32.2, dateValueX - dateLabelX, 4.2, "Arial", 3.8, false, "#1a1a1a", "left"));
            // The value stretches to rightEdge: 78.4 - 41.0 = 37.4 with the default footer, or
            // 16.2 when footerX is 23.6.
            template.Elements.Add(Text("PriceChangeDate", "", dateValueX, 32.2, rightEdge - dateValueX, 4.2, "Arial", 4.0, true, "#1a1a1a", "left"));
        }

        /// <summary>
        /// This graphic includes literal SVG text with Turkish capitals. Escaping turns those
        /// letters into UTF-8 percent sequences, while the data-layout marker stays readable.
        /// </summary>
        private static string IyiFiyatGraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""iyi-fiyat-v1"">
  <defs><clipPath id=""iyi-clip""><rect width=""80"" height=""38"" rx=""1.6""/></clipPath></defs>
  <g clip-path=""url(#iyi-clip)"">
    <rect width=""80"" height=""38"" fill=""#ffffff""/>
    <polygon points=""46.2,0 80,0 80,18.2 37.2,18.2"" fill=""#E10613""/>
    <polygon points=""43.6,0 46.2,0 37.2,18.2 34.6,18.2"" fill=""#FFD100""/>
    <polygon points=""0,0 7.2,0 2.4,9.2 0,7.4"" fill=""#FFD100""/>
    <polygon points=""5.4,0 11.2,0 6.2,9.6 1.2,6.8"" fill=""#FFD100""/>
    <polygon points=""1.0,1.1 30.4,1.1 28.2,7.8 1.0,7.8"" fill=""#1E4F9B""/>
    <path d=""M3.1,2.5 h1.1 l0.5,1.0 h2.6 v1.7 h-3.4 l-0.2,0.7 h4.0"" fill=""none"" stroke=""#FFD100"" stroke-width=""0.38"" stroke-linejoin=""round""/>
    <circle cx=""4.3"" cy=""6.5"" r=""0.42"" fill=""#FFD100""/>
    <circle cx=""6.3"" cy=""6.5"" r=""0.42"" fill=""#FFD100""/>
    <text x=""9.2"" y=""5.7"" font-family=""Arial, Helvetica, sans-serif"" font-size=""3.15"" font-weight=""700"" fill=""#ffffff"">İYİ FİYAT</text>
    <line x1=""30.6"" y1=""19.4"" x2=""30.6"" y2=""31.2"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""46.0"" y1=""19.4"" x2=""46.0"" y2=""31.2"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""59.2"" y1=""19.4"" x2=""59.2"" y2=""31.2"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""2.0"" y1=""31.5"" x2=""77.8"" y2=""31.5"" stroke=""#e4e4e4"" stroke-width=""0.15""/>
  </g>
  <rect x=""0.28"" y=""0.28"" width=""79.44"" height=""37.44"" rx=""1.6"" fill=""none"" stroke=""#1E4F9B"" stroke-width=""0.45""/>
</svg>";
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// Draws a solid green band 22.6 wide on the left, which is why the matching layout starts
        /// its elements at 23.6.
        /// </summary>
        private static string GunlukTazeGraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""gunluk-taze-v1"">
  <defs><clipPath id=""taze-clip""><rect width=""80"" height=""38"" rx=""1.6""/></clipPath></defs>
  <g clip-path=""url(#taze-clip)"">
    <rect width=""80"" height=""38"" fill=""#ffffff""/>
    <rect width=""22.6"" height=""38"" fill=""#157A32""/>
    <ellipse cx=""7.2"" cy=""12"" rx=""2.3"" ry=""6.2"" fill=""#3DDC4A"" transform=""rotate(-28 7.2 12)""/>
    <ellipse cx=""12.4"" cy=""11"" rx=""2.2"" ry=""6.4"" fill=""#8BE65A"" transform=""rotate(12 12.4 11)""/>
    <ellipse cx=""16.6"" cy=""13.2"" rx=""2.1"" ry=""5.8"" fill=""#2EAF3A"" transform=""rotate(24 16.6 13.2)""/>
    <ellipse cx=""8.4"" cy=""20"" rx=""2.4"" ry=""5.2"" fill=""#6AD84A"" transform=""rotate(-8 8.4 20)""/>
    <path d=""M10,6 C12,3 15,4 14,7"" fill=""none"" stroke=""#0E5A24"" stroke-width=""0.35""/>
    <circle cx=""15.2"" cy=""29.2"" r=""5.3"" fill=""#ffffff""/>
    <circle cx=""15.2"" cy=""29.2"" r=""4.7"" fill=""#0E6B2C""/>
    <path d=""M14.2,25.6 c1.2,-1.4 2.6,-0.4 1.6,0.8 c1.2,-0.2 1.6,1.0 0.4,1.4 c0.8,0.8 -0.4,1.6 -1.2,0.8 c-0.2,1.0 -1.6,1.0 -1.6,0 c-1.0,0.6 -1.8,-0.6 -0.8,-1.4 c-1.2,-0.2 -1.0,-1.6 0.2,-1.4 c-0.6,-1.2 0.6,-2 1.4,-0.2 z"" fill=""#B6F27A""/>
    <text x=""15.2"" y=""30.15"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""1.55"" font-weight=""700"" fill=""#ffffff"">GÜNLÜK</text>
    <text x=""15.2"" y=""31.85"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""1.7"" font-weight=""700"" fill=""#ffffff"">TAZE</text>
    <path d=""M50.5,0.8 h27.2 a1.2,1.2 0 0 1 1.2,1.2 v14.2 H46.8 c0,0 1.2,-4 2.2,-7.2 c0.8,-2.6 1.5,-8.2 1.5,-8.2 z"" fill=""#1E9A3C""/>
    <path d=""M49.2,6.5 c2.2,-1.6 3.4,0.4 2.2,1.8 c1.4,-0.6 2.2,1.2 0.6,1.8 c-1.6,0.2 -2.4,-1.2 -2.8,-3.6 z"" fill=""#D8F5C4""/>
    <path d=""M51.4,10.4 c1.8,-1.2 2.8,0.2 1.8,1.4 c1.1,-0.4 1.8,0.8 0.5,1.3 c-1.2,0.2 -1.8,-0.8 -2.3,-2.7 z"" fill=""#D8F5C4""/>
    <line x1=""48.6"" y1=""19.2"" x2=""48.6"" y2=""31.2"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""63.6"" y1=""19.2"" x2=""63.6"" y2=""31.2"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""23.2"" y1=""31.45"" x2=""77.8"" y2=""31.45"" stroke=""#e4e4e4"" stroke-width=""0.15""/>
  </g>
  <rect x=""0.28"" y=""0.28"" width=""79.44"" height=""37.44"" rx=""1.6"" fill=""none"" stroke=""#157A32"" stroke-width=""0.4""/>
</svg>";
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// Draws a badge on the left, reaching about X 17.6, and a yellow price panel at the top
        /// right. Both come before the clip's closing tag, so they are trimmed to the rounded
        /// outline.
        /// </summary>
        private static string KampanyaFirsatiGraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""kampanya-firsati-v1"">
  <defs><clipPath id=""kampanya-clip""><rect width=""80"" height=""38"" rx=""1.4""/></clipPath></defs>
  <g clip-path=""url(#kampanya-clip)"">
    <rect width=""80"" height=""38"" fill=""#ffffff""/>
    <polygon points=""49.5,0 80,0 80,17.6 44.2,15.4 52.5,8.2"" fill=""#FFD100""/>
    <polygon points=""49.5,0 52.8,0 47.6,15.8 44.2,15.4"" fill=""#E10613""/>
    <polygon points=""0,1.2 16.4,0 17.6,8.5 14.2,21.5 1.2,19.2"" fill=""#FFD100""/>
    <rect x=""1.3"" y=""2.2"" width=""13.6"" height=""15.2"" rx=""0.8"" fill=""#E10613"" transform=""rotate(-4 8 10)""/>
    <text x=""8.0"" y=""7.3"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""2.15"" font-weight=""700"" fill=""#FFD100"" transform=""rotate(-4 8 7.3)"">KAMPANYA</text>
    <text x=""7.6"" y=""10.6"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""2.7"" font-weight=""700"" fill=""#ffffff"" transform=""rotate(-4 7.6 10.6)"">FIRSATI</text>
    <polygon points=""3.2,16.8 8.4,14.6 7.6,17.2 11.2,17.6 6.8,19.6 8.2,22.4 4.6,20.2 2.2,22.8 3.4,19.2 0.6,17.4 4.2,17.0"" fill=""#ffffff""/>
    <path d=""M5.6,23.2 h3.2 l1.4,-2.2 h2.4 v3.4 h-2.2 l-1.2,2.4 h-3.6 z"" fill=""#E10613""/>
    <path d=""M12.6,24.8 h2.8 v1.6 h-1.6 l-0.6,1.4 h-0.6 z"" fill=""#FFD100""/>
    <rect x=""38.4"" y=""11.2"" width=""9.2"" height=""4.6"" rx=""0.7"" fill=""#E10613"" transform=""rotate(-8 43 13.5)""/>
    <text x=""42.6"" y=""14.4"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""1.7"" font-weight=""700"" fill=""#ffffff"" transform=""rotate(-8 42.6 14.4)"">İNDİRİM</text>
    <line x1=""47.0"" y1=""19.4"" x2=""47.0"" y2=""31.2"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""61.6"" y1=""19.4"" x2=""61.6"" y2=""31.2"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""2.2"" y1=""31.45"" x2=""77.8"" y2=""31.45"" stroke=""#e4e4e4"" stroke-width=""0.15""/>
  </g>
  <rect x=""0.35"" y=""0.35"" width=""79.3"" height=""37.3"" rx=""1.2"" fill=""none"" stroke=""#d0d0d0"" stroke-width=""0.35"" stroke-dasharray=""1.1 0.7""/>
</svg>";
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// Draws a red rounded price block at the top right and a rotated yellow badge on the left.
        /// The outer border is dashed and drawn outside the clip group.
        /// </summary>
        private static string IndirimGraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""indirim-v1"">
  <defs><clipPath id=""indirim-clip""><rect width=""80"" height=""38"" rx=""1.4""/></clipPath></defs>
  <g clip-path=""url(#indirim-clip)"">
    <rect width=""80"" height=""38"" fill=""#ffffff""/>
    <path d=""M51.2,1.2 h26.2 a1.4,1.4 0 0 1 1.4,1.4 v13.6 a1.4,1.4 0 0 1 -1.4,1.4 h-26.2 a1.4,1.4 0 0 1 -1.4,-1.4 v-13.6 a1.4,1.4 0 0 1 1.4,-1.4 z"" fill=""#E10613""/>
    <polygon points=""0.4,2.2 13.6,0.4 15.4,18.6 1.6,21.4"" fill=""#E10613""/>
    <rect x=""1.6"" y=""2.4"" width=""12.2"" height=""15.4"" rx=""1.1"" fill=""#FFD100"" transform=""rotate(-8 7.7 10)""/>
    <text x=""7.4"" y=""10.2"" text-anchor=""middle"" font-family=""Arial Black, Arial, sans-serif"" font-size=""6.2"" font-weight=""700"" fill=""#E10613"" transform=""rotate(-8 7.4 10.2)"">%</text>
    <text x=""7.2"" y=""14.6"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""2.15"" font-weight=""700"" fill=""#E10613"" transform=""rotate(-8 7.2 14.6)"">İNDİRİM</text>
    <line x1=""42.6"" y1=""19.0"" x2=""42.6"" y2=""31.15"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""57.4"" y1=""19.0"" x2=""57.4"" y2=""31.15"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""69.6"" y1=""19.0"" x2=""69.6"" y2=""31.15"" stroke=""#d0d0d0"" stroke-width=""0.18""/>
    <line x1=""2.2"" y1=""31.45"" x2=""77.8"" y2=""31.45"" stroke=""#e4e4e4"" stroke-width=""0.15""/>
  </g>
  <rect x=""0.35"" y=""0.35"" width=""79.3"" height=""37.3"" rx=""1.2"" fill=""none"" stroke=""#d0d0d0"" stroke-width=""0.35"" stroke-dasharray=""1.1 0.7""/>
</svg>";
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// The price and its caption use #F5C400 so they stand out on the dark top-right panel its
        /// graphic draws in #141414.
        /// </summary>
        private static LabelTemplate CokSatan()
        {
            var t = new LabelTemplate
            {
                Id = "builtin-cok-satan",
                Name = "Çok Satan",
                Width = 80,
                Height = 38,
                DesignImageUrl = CokSatanGraphicsDataUri(),
                ExampleImageUrl = ""
            };
            t.Background = new LabelBackground { IsActive = false };
            t.Elements.Add(Text("Name", "", 17.6, 1.2, 27, 6, "Arial Black, Arial", 10, true, "#1a1a1a", "left"));
            t.Elements.Add(Text("Description", "", 17.6, 7.2, 26, 3.4, "Arial", 5.2, false, "#444444", "left"));
            t.Elements.Add(Text("", "SATIŞ FİYATI", 52.6, 1.3, 25.2, 2.8, "Arial", 5.2, true, "#F5C400", "center"));
            t.Elements.Add(Price(50.2, 4, 28.4, 12.2, "#F5C400"));
            t.Elements.Add(Barcode(17.4, 11.4, 26, 16.4));
            // The barcode X of 17.4 is again used as the footer X, keeping the footer clear of the
            // dark left band, which reaches X 17.2 in the graphic.
            AddInfoRow(t, 45.2, 18.6, 17.4);
            return t;
        }

        /// <summary>
        /// Expression-bodied. It places its info row and footer by hand instead of calling
        /// AddInfoRow, with a shorter "KDV" caption, serif fonts for name and description, and the
        /// same burgundy as the graphic's frame. Its footer value ends at 74.6, inside the inner
        /// frame that ends at 77.5.
        /// </summary>
        private static LabelTemplate BordoKlasik() =>
            new()
            {
                Id = "builtin-bordo-klasik",
                Name = "Bordo Klasik",
                Width = 80,
                Height = 38,
                DesignImageUrl = BordoKlasikGraphicsDataUri(),
                ExampleImageUrl = "",
                Background = new LabelBackground { IsActive = false },
                Elements =
                {
                    Text("Name", "", 8.2, 2, 32, 5.6, "Georgia, Times New Roman, serif", 8.4, true, "#6B1C32", "left"),
                    Text("Description", "", 8.2, 7.6, 30, 3.6, "Georgia, Times New Roman, serif", 4.8, false, "#6B1C32", "left"),
                    Text("", "SATIŞ FİYATI", 50.4, 2.2, 26.4, 2.8, "Arial", 4.8, true, "#ffffff", "center"),
                    Price(49.2, 5, 28.4, 11.6, "#ffffff"),
                    Barcode(8, 12.2, 24.4, 15.6),
                    Text("", "Birim Fiyatı", 34.4, 16.6, 14, 2.8, "Arial", 3.8, false, "#6B1C32", "center"),
                    Text("UnitPrice", "", 34.4, 19.4, 14, 4.6, "Arial", 5.2, true, "#6B1C32", "center"),
                    Text("", "KDV", 49.2, 16.6, 10, 2.8, "Arial", 3.8, false, "#6B1C32", "center"),
                    Text("VatRate", "", 49.2, 19.4, 10, 4.6, "Arial", 5.6, true, "#6B1C32", "center"),
                    Text("", "Menşei", 60, 16.6, 16.4, 2.8, "Arial", 3.8, false, "#6B1C32", "center"),
                    Text("Origin", "", 60, 19.4, 16.4, 4.6, "Arial", 5.2, true, "#6B1C32", "center"),
                    Text("", "Ürün Kodu:", 6.4, 32.0, 11.0, 3.8, "Arial", 3.6, false, "#6B1C32", "left"),
                    Text("ProductCode", "", 17.4, 32.0, 12.0, 3.8, "Arial", 3.8, true, "#6B1C32", "left"),
                    Text("", "|", 30.0, 32.0, 2.0, 3.8, "Arial", 3.6, false, "#C4A484", "center"),
                    Text("", "Fiyat Değişiklik Tarihi:", 32.4, 32.0, 22.0, 3.8, "Arial", 3.4, false, "#6B1C32", "left"),
                    Text("PriceChangeDate", "", 54.6, 32.0, 20.0, 3.8, "Arial", 3.8, true, "#6B1C32", "left"),
                }
            };

        /// <summary>
        /// Elements start at about X 18 to clear the red brush shape on the left of its graphic,
        /// which reaches about X 17.2.
        /// </summary>
        private static LabelTemplate KirmiziFirca()
        {
            var t = new LabelTemplate
            {
                Id = "builtin-kirmizi-firca",
                Name = "Kırmızı Fırça",
                Width = 80,
                Height = 38,
                DesignImageUrl = KirmiziFircaGraphicsDataUri(),
                ExampleImageUrl = ""
            };
            t.Background = new LabelBackground { IsActive = false };
            t.Elements.Add(Text("Name", "", 18.2, 1.4, 28, 6.2, "Arial Black, Arial", 10, true, "#1a1a1a", "left"));
            t.Elements.Add(Text("Description", "", 18.2, 7.6, 24, 3.4, "Arial", 5, false, "#333333", "left"));
            t.Elements.Add(Text("", "SATIŞ FİYATI", 52.8, 1.4, 25, 2.8, "Arial", 5.4, true, "#ffffff", "center"));
            t.Elements.Add(Price(49.6, 4.2, 29, 12.4, "#ffffff"));
            t.Elements.Add(Barcode(18, 12, 26.4, 16.8));
            AddInfoRow(t, 46.4, 18.8, 18);
            return t;
        }

        /// <summary>
        /// Plain layout with a dark price on white and the widest info row of the AddInfoRow
        /// callers.
        /// </summary>
        private static LabelTemplate SadeModern()
        {
            var t = new LabelTemplate
            {
                Id = "builtin-sade-modern",
                Name = "Sade Modern",
                Width = 80,
                Height = 38,
                DesignImageUrl = SadeModernGraphicsDataUri(),
                ExampleImageUrl = ""
            };
            t.Background = new LabelBackground { IsActive = false };
            t.Elements.Add(Text("Name", "", 2, 1.0, 44, 7.4, "Arial Black, Arial", 12, true, "#111111", "left"));
            t.Elements.Add(Text("Description", "", 2, 8.4, 40, 3.6, "Arial", 5.6, false, "#333333", "left"));
            t.Elements.Add(Text("", "SATIŞ FİYATI", 48.5, 1.6, 29, 2.8, "Arial", 5.2, true, "#111111", "center"));
            t.Elements.Add(Price(47.6, 4.4, 30.6, 11.2, "#111111"));
            t.Elements.Add(Barcode(2, 13, 32, 17.6));
            // With x 35.6 the panel is 42.8 wide, and the columns start at 35.6, 52.72 and 66.416.
            // The footer X of 2.2 puts the date caption at 22.6 and the value at 40.8.
            AddInfoRow(t, 35.6, 16.4, 2.2);
            return t;
        }

        /// <summary>
        /// Draws a dark band down the left side with yellow corner accents and caption text, plus a
        /// dark price panel at the top right edged in yellow.
        /// </summary>
        private static string CokSatanGraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""cok-satan-v1"">
  <defs><clipPath id=""coksatan-clip""><rect width=""80"" height=""38"" rx=""1.4""/></clipPath></defs>
  <g clip-path=""url(#coksatan-clip)"">
    <rect width=""80"" height=""38"" fill=""#ffffff""/>
    <polygon points=""0,0 15.4,0 17.2,7 14.6,38 0,38"" fill=""#141414""/>
    <polygon points=""0,0 7.4,0 0,9.5"" fill=""#F5C400""/>
    <polygon points=""10.5,0 16.8,2.2 12.4,7.4"" fill=""#F5C400""/>
    <polygon points=""0,30 5.6,38 0,38"" fill=""#F5C400""/>
    <path d=""M4.2,8.2 L5.5,11.4 L7.1,8.6 L8.6,12 L10.2,8.6 L11.6,11.4 L13.0,8.2 L12.4,13.6 L4.8,13.6 Z"" fill=""#F5C400""/>
    <text x=""8.6"" y=""17.2"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""2.5"" font-weight=""700"" fill=""#F5C400"">ÇOK</text>
    <text x=""8.6"" y=""20.4"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""2.5"" font-weight=""700"" fill=""#F5C400"">SATAN</text>
    <polygon points=""46.5,0.6 51.8,0.6 47.2,16.6 42.4,14.8"" fill=""#F5C400""/>
    <path d=""M51.2,0.7 h26.4 a1.2,1.2 0 0 1 1.2,1.2 v13.8 H47.6 L51.2,0.7 Z"" fill=""#141414""/>
    <line x1=""44.6"" y1=""18.4"" x2=""44.6"" y2=""31.1"" stroke=""#d5d5d5"" stroke-width=""0.16""/>
    <line x1=""59.4"" y1=""18.4"" x2=""59.4"" y2=""31.1"" stroke=""#d5d5d5"" stroke-width=""0.16""/>
    <line x1=""17.2"" y1=""31.4"" x2=""77.6"" y2=""31.4"" stroke=""#e4e4e4"" stroke-width=""0.15""/>
  </g>
  <rect x=""0.35"" y=""0.35"" width=""79.3"" height=""37.3"" rx=""1.2"" fill=""none"" stroke=""#d0d0d0"" stroke-width=""0.35"" stroke-dasharray=""1.1 0.7""/>
</svg>";
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// Unlike most graphics, the cream background and both frame rectangles sit inside the clip
        /// group, and there is no separate outer border.
        /// </summary>
        private static string BordoKlasikGraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""bordo-klasik-v1"">
  <defs><clipPath id=""bordo-clip""><rect width=""80"" height=""38"" rx=""2.2""/></clipPath></defs>
  <g clip-path=""url(#bordo-clip)"">
    <rect width=""80"" height=""38"" fill=""#F8F1E7""/>
    <rect x=""1.15"" y=""1.15"" width=""77.7"" height=""35.7"" rx=""1.8"" fill=""none"" stroke=""#6B1C32"" stroke-width=""1.7""/>
    <rect x=""2.5"" y=""2.5"" width=""75"" height=""33"" rx=""1.2"" fill=""none"" stroke=""#C6A15A"" stroke-width=""0.28""/>
    <path d=""M5,8 C7,4 10,5 9,9 C11,6 13,9 11,12 C9,10 7,12 6,10 C5,12 4,10 5,8 Z"" fill=""none"" stroke=""#6B1C32"" stroke-width=""0.35""/>
    <path d=""M4.2,28 C6,25 8.5,26 8,29 C10,26.5 12,29 10.2,32"" fill=""none"" stroke=""#6B1C32"" stroke-width=""0.32""/>
    <path d=""M72,6 C74,4 76.5,6 75,8.5 C77,8 77.5,11 75,11.5"" fill=""none"" stroke=""#C6A15A"" stroke-width=""0.28""/>
    <path d=""M70,30 C73,28 76,30 74.5,33"" fill=""none"" stroke=""#C6A15A"" stroke-width=""0.28""/>
    <path d=""M44,8 C46,6 49,7 48,10 C50.5,8 52,11 49.5,12.5 C48,14 45,13 44,11 C43,12.5 42,10 44,8 Z"" fill=""none"" stroke=""#6B1C32"" stroke-width=""0.32""/>
    <path d=""M48.8,2.6 h28.2 a2.6,2.6 0 0 1 2.6,2.6 v12.2 a6,6 0 0 1 -6,6 H44.5 C48,18 47,10 48.8,2.6 Z"" fill=""#6B1C32""/>
    <line x1=""33.6"" y1=""16.2"" x2=""33.6"" y2=""30.2"" stroke=""#d7c3b0"" stroke-width=""0.16""/>
    <line x1=""48.6"" y1=""16.2"" x2=""48.6"" y2=""30.2"" stroke=""#d7c3b0"" stroke-width=""0.16""/>
    <line x1=""59.4"" y1=""16.2"" x2=""59.4"" y2=""30.2"" stroke=""#d7c3b0"" stroke-width=""0.16""/>
    <line x1=""6.2"" y1=""31.15"" x2=""73.8"" y2=""31.15"" stroke=""#e4d3c4"" stroke-width=""0.15""/>
  </g>
</svg>";
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// The left brush shape is a single cubic path closed back to the bottom-left corner. A
        /// white stripe separates the red price panel from the body.
        /// </summary>
        private static string KirmiziFircaGraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""kirmizi-firca-v1"">
  <defs><clipPath id=""firca-clip""><rect width=""80"" height=""38"" rx=""1.8""/></clipPath></defs>
  <g clip-path=""url(#firca-clip)"">
    <rect width=""80"" height=""38"" fill=""#ffffff""/>
    <path d=""M0,1.2 C4,0 8,3 10,1.5 C14,4 16,2 17.2,6 C18.4,12 15.5,16 17,22 C15,28 16.5,34 12,37.2 L0,38 Z"" fill=""#E10613""/>
    <path d=""M1.2,4.5 C6,3 9,6.5 8,8.5 C11,7 13,9 11.5,12"" fill=""none"" stroke=""#ff8d8d"" stroke-width=""0.45""/>
    <text x=""7.2"" y=""14.2"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""2.35"" font-weight=""700"" fill=""#ffffff"" transform=""rotate(-8 7.2 14.2)"">KAMPANYA</text>
    <text x=""7.4"" y=""18.2"" text-anchor=""middle"" font-family=""Arial, Helvetica, sans-serif"" font-size=""3.1"" font-weight=""700"" fill=""#FFD100"" transform=""rotate(-8 7.4 18.2)"">FIRSATI</text>
    <polygon points=""47.5,0 80,0 80,17.2 40.5,17.2"" fill=""#E10613""/>
    <polygon points=""45.2,0 47.5,0 40.5,17.2 38.2,17.2"" fill=""#ffffff""/>
    <polygon points=""45.6,0 47.2,0 40.6,16.6 39.2,15.2"" fill=""#E10613"" opacity=""0.35""/>
    <line x1=""45.8"" y1=""18.6"" x2=""45.8"" y2=""31.15"" stroke=""#d5d5d5"" stroke-width=""0.16""/>
    <line x1=""60.2"" y1=""18.6"" x2=""60.2"" y2=""31.15"" stroke=""#d5d5d5"" stroke-width=""0.16""/>
    <line x1=""17.6"" y1=""31.4"" x2=""77.6"" y2=""31.4"" stroke=""#e4e4e4"" stroke-width=""0.15""/>
  </g>
  <rect x=""0.4"" y=""0.4"" width=""79.2"" height=""37.2"" rx=""1.8"" fill=""none"" stroke=""#E10613"" stroke-width=""0.55""/>
</svg>";
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// Only divider lines on white, with no clip path or outer border. Its data-layout value is
        /// still the marker IsPackagedGraphic checks.
        /// </summary>
        private static string SadeModernGraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 80 38"" data-layout=""sade-modern-v1"">
  <rect width=""80"" height=""38"" fill=""#ffffff""/>
  <line x1=""48"" y1=""1.3"" x2=""78.2"" y2=""1.3"" stroke=""#111111"" stroke-width=""0.35""/>
  <line x1=""48"" y1=""16.2"" x2=""78.2"" y2=""16.2"" stroke=""#111111"" stroke-width=""0.35""/>
  <line x1=""34.8"" y1=""16.6"" x2=""34.8"" y2=""31.1"" stroke=""#111111"" stroke-width=""0.22""/>
  <line x1=""50.2"" y1=""16.6"" x2=""50.2"" y2=""31.1"" stroke=""#111111"" stroke-width=""0.22""/>
  <line x1=""64.2"" y1=""16.6"" x2=""64.2"" y2=""31.1"" stroke=""#111111"" stroke-width=""0.22""/>
  <line x1=""2"" y1=""31.35"" x2=""78.2"" y2=""31.35"" stroke=""#111111"" stroke-width=""0.28""/>
</svg>";
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }

        /// <summary>
        /// A 52 by 35 layout with its own price sizes (14 and 8) and fewer fields: no unit price,
        /// origin or price change date. Its elements are placed by hand because AddInfoRow assumes
        /// a right edge of 78.4, beyond this template's width of 52.
        /// </summary>
        private static LabelTemplate SadeFiyat52x35()
        {
            return new LabelTemplate
            {
                Id = "builtin-sade-fiyat-52x35",
                Name = "Sade Fiyat 52×35",
                Width = 52,
                Height = 35,
                DesignImageUrl = SadeFiyat52x35GraphicsDataUri(),
                ExampleImageUrl = "",
                Background = new LabelBackground { IsActive = false },
                Elements =
                {
                    Text("Name", "", 1.6, 1.3, 25.6, 5.4, "Arial Black, Arial", 8.2, true, "#111111", "left"),
                    Text("Description", "", 1.6, 6.6, 25.2, 3.0, "Arial", 4.0, false, "#333333", "left"),
                    Barcode(1.5, 10, 25.2, 16.2),
                    Text("", "Stok Kodu:", 1.5, 27.6, 9.6, 3.4, "Arial", 3.5, false, "#111111", "left"),
                    Text("ProductCode", "", 11.0, 27.4, 15.4, 3.6, "Arial", 4.0, true, "#111111", "left"),
                    Text("", "SATIŞ FİYATI", 29.2, 1.5, 21.2, 3.0, "Arial", 3.6, true, "#111111", "center"),
                    new LabelElement
                    {
                        Type = LabelElementType.Price,
                        FieldName = "SalePrice",
                        StaticText = "",
                        X = 28.8, Y = 4.8, Width = 21.8, Height = 12.2,
                        FontFamily = "Arial Black, Arial", FontSize = 14, FractionFontSize = 8,
                        IsBold = true, TextAlign = "center", Color = "#111111",
                        BackgroundColor = "transparent", ZIndex = 3
                    },
                    Text("", "KDV Dahildir", 29.4, 27.6, 13.2, 3.4, "Arial", 3.4, false, "#111111", "left"),
                    Text("VatRate", "", 42.4, 27.4, 8.2, 3.6, "Arial", 4.0, true, "#111111", "left"),
                }
            };
        }

        /// <summary>
        /// The viewBox is 0 0 52 35, matching this template's Width and Height, so the divider at X
        /// 28.2 falls just left of the price column at 28.8.
        /// </summary>
        private static string SadeFiyat52x35GraphicsDataUri()
        {
            const string svg =
@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 52 35"" data-layout=""sade-fiyat-52x35-v1"">
  <rect width=""52"" height=""35"" fill=""#ffffff""/>
  <rect x=""0.4"" y=""0.4"" width=""51.2"" height=""34.2"" rx=""1.3"" fill=""none"" stroke=""#111111"" stroke-width=""0.4""/>
  <line x1=""28.2"" y1=""9.6"" x2=""28.2"" y2=""33.2"" stroke=""#111111"" stroke-width=""0.22""/>
  <line x1=""29.4"" y1=""26.6"" x2=""50.4"" y2=""26.6"" stroke=""#111111"" stroke-width=""0.22""/>
</svg>";
            // Encoded the same way as the 80-wide graphics. The marker sade-fiyat-52x35-v1
            // survives escaping unchanged.
            return "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(svg);
        }
    }
}
