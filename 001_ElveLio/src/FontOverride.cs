/*
 * Makes text components able to show CJK characters by swapping or extending their fonts, all
 * through reflection, so Unity and TextMesh Pro types are looked up by name at runtime. Apply
 * finds a public "font" member on a component. A legacy UnityEngine.Font slot gets an OS font that
 * contains the probe character. A TMP_FontAsset slot gets a CJK asset, added as a fallback where
 * possible and swapped in otherwise. The CJK asset is resolved once and cached in static fields,
 * so the first call settles it for the process. When that asset was built from a font file,
 * BakeForText later rasterizes any characters still missing from the cached file bytes into the
 * asset's atlas pages through FontEngine. Most log lines are guarded by once-only flags, so a
 * message appears only on its first occurrence.
 */
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace ElveLio;

/// <summary>
/// Holds the static caches and flags shared by every call; nothing here is per component except the
/// FontTarget built for each Apply.
/// </summary>
internal static class FontOverride
{
    /// <summary>
    /// Wraps a component's "font" property or field as closures, together with the member's
    /// declared type name, so Apply can branch on the type and read or write without knowing the
    /// concrete component class.
    /// </summary>
    private sealed class FontTarget
    {
        /// <summary>
        /// Stays empty when the member type has no FullName; then neither branch in Apply matches
        /// and the component is left untouched.
        /// </summary>
        public string TypeName = string.Empty;
        public Func<object> Get = default!;
        public Action<object> Set = default!;
    }

    /// <summary>
    /// Tried in this order after the configured family by both the uGUI and the OS-built TMP paths;
    /// the first family that passes the CJK probe wins.
    /// </summary>
    private static readonly string[] FallbackFamilies =
    {
        "Microsoft YaHei", "Microsoft YaHei UI", "SimHei",
        "Microsoft JhengHei", "SimSun",
        "PingFang SC", "Hiragino Sans GB", "Heiti SC", "STHeiti",
        "Arial Unicode MS", "Noto Sans CJK SC", "Noto Sans SC", "Source Han Sans SC",
        "WenQuanYi Micro Hei", "WenQuanYi Zen Hei", "Droid Sans Fallback",
        "Meiryo", "MS Gothic", "Yu Gothic", "Malgun Gothic", "Apple SD Gothic Neo",
    };
    /// <summary>
    /// Style names tried in turn for each family with the name-based TMP factory; the first one
    /// that yields a CJK-capable asset ends the search.
    /// </summary>
    private static readonly string[] StyleCandidates = { "Regular", "Normal", "Book", "Medium" };
    /// <summary>
    /// Size passed to CreateDynamicFontFromOSFont for every OS font created here.
    /// </summary>
    private const int FontSize = 32;
    /// <summary>
    /// Sampling size for the name-based factory, and the point size the bake uses when the asset's
    /// face info gives no usable size.
    /// </summary>
    private const int SamplingPointSize = 90;
    /// <summary>
    /// Width and height written to an existing dynamic asset before it is extended; later atlas
    /// pages take this size.
    /// </summary>
    private const int ExtendedAtlasSize = 2048;
    /// <summary>
    /// These three values feed the sized CreateFontAsset overload: sampling size, padding, and a
    /// square atlas of this width and height.
    /// </summary>
    private const int OsSamplingPointSize = 48;
    private const int OsAtlasPadding = 5;
    private const int OsAtlasSize = 4096;
    /// <summary>
    /// A font or asset counts as CJK-capable only if it reports a glyph for this single character;
    /// it is also the character baked to test a font file.
    /// </summary>
    private const char CjkProbe = '翻';
    /// <summary>
    /// Win32 call that registers a font file with GDI; the returned value is the number of faces
    /// added, 0 when none.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "AddFontResourceExW", CharSet = CharSet.Unicode)]
    private static extern int AddFontResourceEx(string path, uint flags, IntPtr reserved);

    /// <summary>
    /// Cached uGUI font; together with _uiFontFailed it makes EnsureUiFont search at most once.
    /// </summary>
    private static object? _uiFont;
    /// <summary>
    /// Cached TMP CJK asset, possibly null; _cjkResolved marks that the lookup chain already ran,
    /// so a null here is final.
    /// </summary>
    private static object? _cjkFontAsset;
    private static bool _uiFontFailed;
    /// <summary>
    /// Once-only log guards; _tmpReported is shared by every TMP outcome, so only the first TMP
    /// result of any kind is logged.
    /// </summary>
    private static bool _uiReported;
    private static bool _tmpReported;
    private static bool _spacingReported;
    private static bool _cjkResolved;
    /// <summary>
    /// True only when the CJK asset got its glyphs from a font file; BakeForText does nothing
    /// unless this is set.
    /// </summary>
    private static bool _cjkFileBacked;
    /// <summary>
    /// File bytes, face index and path recorded together after a file bake succeeds; ReadFontBytes
    /// reuses the bytes when asked for the same path.
    /// </summary>
    private static byte[]? _cjkFontBytes;
    private static int _cjkCollectionIndex;
    private static string? _cjkFontPath;
    /// <summary>
    /// Once-only guards for the bake failure reason, the first bake progress line and the bake
    /// detail line.
    /// </summary>
    private static bool _bakeDiagnosticReported;
    private static bool _bakeProgressLogged;
    private static bool _bakeDetailLogged;

    /// <summary>
    /// Entry point per text component. Any exception is caught and logged by type name only, so a
    /// failure leaves the component with its current font.
    /// </summary>
    public static void Apply(object instance, string fontFamily, string fontPath, int collectionIndex, ManualLogSource? log)
    {
        try
        {
            // Null when the component has neither a writable public "font" property nor a public
            // "font" field.
            FontTarget? target = ResolveFontTarget(instance);
            if (target == null)
            {
                return;
            }

            // Legacy fonts need an exact type name match, while TMP is matched by substring, so
            // any type whose full name contains TMP_FontAsset takes the TMP path.
            if (target.TypeName == "UnityEngine.Font")
            {
                ApplyUiFont(target, fontFamily, fontPath, log);
            }
            else if (target.TypeName.IndexOf("TMP_FontAsset", StringComparison.Ordinal) >= 0)
            {
                ApplyTmpFont(target, fontFamily, fontPath, collectionIndex, log);
            }
        }
        catch (Exception exception)
        {
            log?.LogWarning("ElveLio font override failed: " + exception.GetType().FullName);
        }
    }

    /// <summary>
    /// Prefers a public property but only if it is writable; a read-only property falls through to
    /// a public field of the same name. The closures capture the instance, so the returned target
    /// stays bound to this component.
    /// </summary>
    private static FontTarget? ResolveFontTarget(object instance)
    {
        Type type = instance.GetType();
        PropertyInfo? property = type.GetProperty("font", BindingFlags.Public | BindingFlags.Instance);
        if (property != null && property.CanWrite)
        {
            return new FontTarget
            {
                TypeName = property.PropertyType.FullName ?? string.Empty,
                Get = () => property.GetValue(instance, null)!,
                Set = value => property.SetValue(instance, value, null),
            };
        }

        FieldInfo? field = type.GetField("font", BindingFlags.Public | BindingFlags.Instance);
        if (field != null)
        {
            return new FontTarget
            {
                TypeName = field.FieldType.FullName ?? string.Empty,
                Get = () => field.GetValue(instance)!,
                Set = value => field.SetValue(instance, value),
            };
        }

        return null;
    }

    /// <summary>
    /// Sets characterSpacing only when the member is typed float; the int argument is widened, so a
    /// spacing of 3 becomes 3f. Members of other types are left alone without logging.
    /// </summary>
    public static void ApplySpacing(object instance, int spacing, ManualLogSource? log)
    {
        try
        {
            Type type = instance.GetType();
            PropertyInfo? spacingProperty = type.GetProperty("characterSpacing", BindingFlags.Public | BindingFlags.Instance);
            if (spacingProperty != null && spacingProperty.CanWrite && spacingProperty.PropertyType == typeof(float))
            {
                spacingProperty.SetValue(instance, (float)spacing, null);
                ReportSpacing(spacing, log);
                return;
            }

            FieldInfo? spacingField = type.GetField("characterSpacing", BindingFlags.Public | BindingFlags.Instance);
            if (spacingField != null && spacingField.FieldType == typeof(float))
            {
                spacingField.SetValue(instance, (float)spacing);
                ReportSpacing(spacing, log);
            }
        }
        catch (Exception exception)
        {
            log?.LogWarning("ElveLio font spacing failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Logs only the first spacing value applied; later values, even different ones, are not
    /// reported.
    /// </summary>
    private static void ReportSpacing(int spacing, ManualLogSource? log)
    {
        if (_spacingReported)
        {
            return;
        }

        _spacingReported = true;
        log?.LogInfo("ElveLio font spacing: characterSpacing=" + spacing);
    }

    /// <summary>
    /// EnsureUiFont caches both success and failure, so a failed search is not repeated and each
    /// later component keeps its original font.
    /// </summary>
    private static void ApplyUiFont(FontTarget target, string fontFamily, string fontPath, ManualLogSource? log)
    {
        object? ui = EnsureUiFont(fontFamily, fontPath, log);
        if (!_uiReported)
        {
            _uiReported = true;
            log?.LogInfo("ElveLio font override (uGUI): " + (ui == null ? "FAILED, keeping original font" : "applied"));
        }

        if (ui != null)
        {
            target.Set(ui);
        }
    }

    /// <summary>
    /// Leaves a font whose name already looks CJK untouched, otherwise attaches the shared CJK
    /// asset. Adding it as a fallback keeps the original font for the glyphs it already has; the
    /// font is replaced only when there is no original, the original is the CJK asset itself, or
    /// its fallback table cannot be used.
    /// </summary>
    private static void ApplyTmpFont(
        FontTarget target,
        string fontFamily,
        string fontPath,
        int collectionIndex,
        ManualLogSource? log)
    {
        object? original = target.Get();
        // ReadMember yields a marker string rather than null when "name" cannot be read, so the
        // marker text is what IsCjkFont then examines.
        string originalName = original == null ? string.Empty : (ReadMember(original, "name")?.ToString() ?? string.Empty);
        if (IsCjkFont(originalName))
        {
            Report(log, "font override (TMP): '" + originalName + "' already covers CJK");
            return;
        }

        object? cjk = EnsureCjkFontAsset(fontFamily, fontPath, collectionIndex, log);
        if (cjk == null)
        {
            Report(log, "font override (TMP): no CJK font available, Chinese will render blank");
            return;
        }

        string cjkName = ReadMember(cjk, "name")?.ToString() ?? string.Empty;
        // A fallback is attempted only on a distinct original; AddFallback returning false means
        // the asset has no usable fallback table, so the code falls through to replacement.
        if (original != null && original != cjk && AddFallback(original, cjk))
        {
            Report(log, "font override (TMP): '" + originalName + "' now falls back to '" + cjkName + "'");
            return;
        }

        target.Set(cjk);
        Report(log, "font override (TMP): replaced '" + originalName + "' with '" + cjkName + "'");
    }

    /// <summary>
    /// Adds glyphs for any characters of the given text that the file-backed asset does not yet
    /// contain. It needs all the state that the file-based creation steps record on success, and
    /// does nothing for shipped or OS-built assets or for empty text.
    /// </summary>
    public static void BakeForText(string text, ManualLogSource? log)
    {
        if (!_cjkFileBacked || _cjkFontAsset == null || _cjkFontBytes == null || string.IsNullOrEmpty(text))
        {
            return;
        }

        try
        {
            BakeCharacters(_cjkFontAsset, _cjkFontBytes, _cjkCollectionIndex, text, log);
        }
        catch (Exception exception)
        {
            log?.LogWarning("ElveLio font bake failed: " + exception.GetType().FullName);
        }
    }

    /// <summary>
    /// One flag covers all TMP messages, so after the first one every later TMP outcome goes
    /// unlogged.
    /// </summary>
    private static void Report(ManualLogSource? log, string message)
    {
        if (_tmpReported)
        {
            return;
        }

        _tmpReported = true;
        log?.LogInfo("ElveLio " + message);
    }

    /// <summary>
    /// Case-sensitive substring test on the asset name; for example "NotoSansSC-Regular SDF"
    /// matches through "SC" and "Arial SDF" matches nothing.
    /// </summary>
    private static bool IsCjkFont(string name)
    {
        return name.IndexOf("SC", StringComparison.Ordinal) >= 0
            || name.IndexOf("TC", StringComparison.Ordinal) >= 0
            || name.IndexOf("CJK", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Appends the CJK asset to the public fallbackFontAssetTable. When the property holds no list,
    /// a new instance of the property type is created and stored first. It returns true even if the
    /// asset was already present, and false only when there is no such property or no list can be
    /// made.
    /// </summary>
    private static bool AddFallback(object asset, object cjk)
    {
        PropertyInfo? table = asset.GetType().GetProperty("fallbackFontAssetTable", BindingFlags.Public | BindingFlags.Instance);
        if (table == null)
        {
            return false;
        }

        if (table.GetValue(asset, null) is not IList list)
        {
            list = Activator.CreateInstance(table.PropertyType) as IList;
            if (list == null)
            {
                return false;
            }
            table.SetValue(asset, list, null);
        }

        // Checked so that repeated Apply calls on components sharing the same original asset do
        // not append duplicate entries.
        if (!list.Contains(cjk))
        {
            list.Add(cjk);
        }

        return true;
    }

    /// <summary>
    /// Tries four sources in order: an asset the game already loaded, a new asset baked from the
    /// font file, an existing dynamic asset extended with the file, and an asset built from an OS
    /// font. The flag is set before the chain runs, so whatever it yields, null included, is
    /// returned to every later call.
    /// </summary>
    private static object? EnsureCjkFontAsset(string fontFamily, string fontPath, int collectionIndex, ManualLogSource? log)
    {
        if (_cjkResolved)
        {
            return _cjkFontAsset;
        }

        _cjkResolved = true;
        _cjkFontAsset = FindShippedCjkAsset(fontFamily, log)
            ?? CreateDynamicAssetWithFile(fontPath, collectionIndex, log)
            ?? ExtendDynamicAssetWithFile(fontPath, collectionIndex, log)
            ?? CreateCjkFontAssetFromOs(fontFamily, log);
        if (_cjkFontAsset == null)
        {
            log?.LogWarning("ElveLio CJK font: no usable CJK font asset, Chinese will render blank");
        }

        return _cjkFontAsset;
    }

    /// <summary>
    /// Scans every loaded TMP asset. A name containing the configured family, case-insensitively,
    /// wins. Otherwise the first CJK-looking name containing both "SC" and "Regular" is chosen,
    /// then the first containing "SC". Names that look CJK only through "TC" or "CJK" are never
    /// picked.
    /// </summary>
    private static object? FindShippedCjkAsset(string fontFamily, ManualLogSource? log)
    {
        Array? assets = LoadAllFontAssets();
        if (assets == null)
        {
            log?.LogWarning("ElveLio CJK font: cannot enumerate loaded font assets");
            return null;
        }

        object? selected = null;
        object? preferred = null;
        object? anySc = null;
        foreach (object asset in assets)
        {
            if (asset == null)
            {
                continue;
            }

            string name = ReadMember(asset, "name")?.ToString() ?? string.Empty;
            // Only the first family match is kept; a later asset that also matches drops into the
            // else branch and is judged as CJK-named or not.
            if (selected == null && !string.IsNullOrEmpty(fontFamily) && name.IndexOf(fontFamily, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                selected = asset;
            }
            else if (IsCjkFont(name))
            {
                if (name.IndexOf("SC", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("Regular", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    preferred ??= asset;
                }
                else if (name.IndexOf("SC", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    anySc ??= asset;
                }
            }
        }

        // With an empty family and loaded assets "NotoSansSC-Bold SDF" then "NotoSansSC-Regular
        // SDF", anySc holds the first, preferred holds the second, and the Regular one is chosen.
        selected ??= preferred ?? anySc;
        if (selected == null)
        {
            // Logs every loaded asset name and its population mode so a usable family name can be
            // read from the log.
            DumpLoadedFontAssets(assets, log);
            return null;
        }

        log?.LogInfo("ElveLio CJK font: using game font asset '" + ReadMember(selected, "name") + "'");
        return selected;
    }

    private static void DumpLoadedFontAssets(Array assets, ManualLogSource? log)
    {
        foreach (object asset in assets)
        {
            log?.LogInfo("ElveLio font asset '" + ReadMember(asset, "name") + "' mode=" + ReadMember(asset, "atlasPopulationMode"));
        }
    }

    /// <summary>
    /// For each candidate family it first tries the name-plus-style factory for every style at
    /// SamplingPointSize. It then creates an OS Font and tries the sized factory, followed by the
    /// Font-only factory. Every result must pass TryCreateFontAsset's probe check, so an asset
    /// without the probe glyph is discarded and the search goes on.
    /// </summary>
    private static object? CreateCjkFontAssetFromOs(string fontFamily, ManualLogSource? log)
    {
        Type? assetType = AccessTools.TypeByName("TMPro.TMP_FontAsset");
        if (assetType == null)
        {
            return null;
        }

        // Null when TMP_FontAsset has no CreateFontAsset(string, string, int) overload; the loop
        // then relies on the Font-based factories alone.
        MethodInfo? fromName = assetType.GetMethod("CreateFontAsset", new[] { typeof(string), typeof(string), typeof(int) });
        Type? fontType = AccessTools.TypeByName("UnityEngine.Font");
        MethodInfo? fromFont = fontType == null ? null : assetType.GetMethod("CreateFontAsset", new[] { fontType });
        MethodInfo? fromSizedFont = ResolveSizedFontFactory(assetType, fontType);
        foreach (string candidate in FontCandidates(fontFamily))
        {
            if (fromName != null)
            {
                foreach (string style in StyleCandidates)
                {
                    object? dynamicAsset = TryCreateFontAsset(fromName, new object[] { candidate, style, SamplingPointSize });
                    if (dynamicAsset != null)
                    {
                        log?.LogInfo("ElveLio CJK font: built dynamic asset from '" + candidate + "'");
                        return dynamicAsset;
                    }
                }
            }

            object? osFont = CreateOsFont(candidate);
            if (osFont != null)
            {
                object? dynamicAsset = fromSizedFont == null ? null : TryCreateFontAsset(fromSizedFont, BuildSizedFontArguments(fromSizedFont, osFont));
                if (dynamicAsset == null && fromFont != null)
                {
                    dynamicAsset = TryCreateFontAsset(fromFont, new[] { osFont });
                }

                if (dynamicAsset != null)
                {
                    log?.LogInfo("ElveLio CJK font: built dynamic asset from OS font '" + candidate + "'");
                    return dynamicAsset;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Looks for the eight-parameter overload ending in a bool first, then the seven-parameter one.
    /// It returns null if Font, GlyphRenderMode or AtlasPopulationMode cannot be found by name.
    /// </summary>
    private static MethodInfo? ResolveSizedFontFactory(Type assetType, Type? fontType)
    {
        Type? rasterMode = AccessTools.TypeByName("UnityEngine.TextCore.LowLevel.GlyphRenderMode");
        Type? populationMode = AccessTools.TypeByName("TMPro.AtlasPopulationMode");
        if (fontType == null || rasterMode == null || populationMode == null)
        {
            return null;
        }

        Type[] legacy = { fontType, typeof(int), typeof(int), rasterMode, typeof(int), typeof(int), populationMode };
        Type[] newer = { fontType, typeof(int), typeof(int), rasterMode, typeof(int), typeof(int), populationMode, typeof(bool) };
        return assetType.GetMethod("CreateFontAsset", newer) ?? assetType.GetMethod("CreateFontAsset", legacy);
    }

    /// <summary>
    /// Builds arguments for a factory from ResolveSizedFontFactory: font, 48, 5, SDFAA, 4096, 4096,
    /// Dynamic, plus a trailing true for the eight-parameter form. Both enum values are parsed from
    /// the parameter types at positions 3 and 6, so no enum type is needed at compile time.
    /// </summary>
    private static object?[] BuildSizedFontArguments(MethodInfo factory, object osFont)
    {
        ParameterInfo[] parameters = factory.GetParameters();
        var arguments = new List<object?>
        {
            osFont, OsSamplingPointSize, OsAtlasPadding,
            Enum.Parse(parameters[3].ParameterType, "SDFAA"),
            OsAtlasSize, OsAtlasSize,
            Enum.Parse(parameters[6].ParameterType, "Dynamic"),
        };
        if (parameters.Length == 8)
        {
            arguments.Add(true);
        }

        return arguments.ToArray();
    }

    /// <summary>
    /// A factory that throws or returns null gives null, and so does an asset failing the probe.
    /// Only accepted assets are switched to dynamic, multi-atlas population.
    /// </summary>
    private static object? TryCreateFontAsset(MethodInfo method, object?[] arguments)
    {
        object? asset;
        try
        {
            asset = method.Invoke(null, arguments);
        }
        catch (Exception)
        {
            return null;
        }

        if (asset == null || !CoversCjk(asset))
        {
            return null;
        }

        TuneFontAsset(asset);
        return asset;
    }

    /// <summary>
    /// Asks HasCharacter about the probe using the overload with the most parameters first, falling
    /// back to the two-parameter and then the one-parameter overload. The first overload that
    /// exists decides the result.
    /// </summary>
    private static bool CoversCjk(object asset)
    {
        bool? byCount = ProbeCharacter(asset,
            new[] { typeof(char), typeof(bool), typeof(bool) },
            new object[] { CjkProbe, false, true });
        return (byCount ?? ProbeCharacter(asset, new[] { typeof(char), typeof(bool) }, new object[] { CjkProbe, false }))
            ?? ProbeCharacter(asset, new[] { typeof(char) }, new object[] { CjkProbe })
            ?? false;
    }

    /// <summary>
    /// Returns null only when the overload does not exist. An overload that throws yields false,
    /// which ends CoversCjk's chain instead of moving on to a shorter overload.
    /// </summary>
    private static bool? ProbeCharacter(object asset, Type[] parameters, object[] arguments)
    {
        MethodInfo? method = asset.GetType().GetMethod("HasCharacter", parameters);
        if (method == null)
        {
            return null;
        }

        try
        {
            return (bool)method.Invoke(asset, arguments)!;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Best-effort: sets Dynamic population and multi-atlas textures where those properties are
    /// writable, and ignores any failure, so an asset is still returned untuned.
    /// </summary>
    private static void TuneFontAsset(object asset)
    {
        try
        {
            Type assetType = asset.GetType();
            PropertyInfo? populationMode = assetType.GetProperty("atlasPopulationMode", BindingFlags.Public | BindingFlags.Instance);
            if (populationMode != null && populationMode.CanWrite)
            {
                populationMode.SetValue(asset, Enum.Parse(populationMode.PropertyType, "Dynamic"), null);
            }

            PropertyInfo? multiAtlas = assetType.GetProperty("isMultiAtlasTexturesEnabled", BindingFlags.Public | BindingFlags.Instance);
            if (multiAtlas != null && multiAtlas.CanWrite)
            {
                multiAtlas.SetValue(asset, true, null);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs the search once per process. On Windows it first registers the configured file
    /// privately so OS font lookup can find it, then takes the first candidate whose Font is
    /// dynamic and has the probe glyph. A fruitless search sets the failure flag so it is not
    /// repeated.
    /// </summary>
    private static object? EnsureUiFont(string fontFamily, string fontPath, ManualLogSource? log)
    {
        if (_uiFont != null || _uiFontFailed)
        {
            return _uiFont;
        }

        RegisterUiFontFile(fontPath, log);
        foreach (string candidate in FontCandidates(fontFamily))
        {
            object? osFont = CreateOsFont(candidate);
            // The pattern match rejects null and the marker strings from ReadMember, so only a
            // real true passes.
            if (ReadMember(osFont, "dynamic") is true && HasUiCharacter(osFont, CjkProbe))
            {
                _uiFont = osFont;
                log?.LogInfo("ElveLio font: uGUI requested '" + candidate + "' resolved '" + ReadMember(_uiFont, "name") + "' dynamic=true hasCjk=true");
                break;
            }
        }

        if (_uiFont == null)
        {
            _uiFontFailed = true;
        }

        return _uiFont;
    }

    /// <summary>
    /// Only on Windows NT and only for an existing file. The 0x10 flag makes the registration
    /// private to this process, and the face count is logged so a 0 shows the file was not
    /// accepted.
    /// </summary>
    private static void RegisterUiFontFile(string fontPath, ManualLogSource? log)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT || string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath))
        {
            return;
        }

        try
        {
            int faces = AddFontResourceEx(fontPath, 0x10 /* FR_PRIVATE */, IntPtr.Zero);
            log?.LogInfo("ElveLio font: uGUI registered private file '" + fontPath + "' faces=" + faces);
        }
        catch (Exception exception)
        {
            log?.LogWarning("ElveLio font: uGUI private font registration failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// False when the font is null, has no HasCharacter(char) method, or the call throws.
    /// </summary>
    private static bool HasUiCharacter(object? font, char character)
    {
        try
        {
            MethodInfo? method = font?.GetType().GetMethod("HasCharacter", new[] { typeof(char) });
            return method != null && (bool)method.Invoke(font, new object[] { character })!;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Loads a Font from a file path through its string constructor; a missing path or any
    /// constructor failure gives null, the latter with a warning.
    /// </summary>
    private static object? CreateFileFont(string fontPath, ManualLogSource? log)
    {
        if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath))
        {
            return null;
        }

        try
        {
            Type? fontType = AccessTools.TypeByName("UnityEngine.Font");
            return fontType == null ? null : Activator.CreateInstance(fontType, fontPath);
        }
        catch (Exception exception)
        {
            log?.LogWarning("ElveLio font: cannot load file '" + fontPath + "': " + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Any failure, including a missing Font type or method, gives null instead of an exception.
    /// </summary>
    private static object? CreateOsFont(string family)
    {
        try
        {
            Type? fontType = AccessTools.TypeByName("UnityEngine.Font");
            MethodInfo? method = fontType?.GetMethod("CreateDynamicFontFromOSFont", new[] { typeof(string), typeof(int) });
            return method?.Invoke(null, new object[] { family, FontSize });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Yields the configured family first, then the fallback list minus a case-insensitive
    /// duplicate; for "simhei" the sequence is "simhei", "Microsoft YaHei", "Microsoft YaHei UI",
    /// "Microsoft JhengHei", and so on without "SimHei".
    /// </summary>
    private static IEnumerable<string> FontCandidates(string fontFamily)
    {
        if (!string.IsNullOrEmpty(fontFamily))
        {
            yield return fontFamily;
        }

        foreach (string family in FallbackFamilies)
        {
            if (!string.Equals(family, fontFamily, StringComparison.OrdinalIgnoreCase))
            {
                yield return family;
            }
        }
    }

    /// <summary>
    /// Only a boxed int counts; null, marker strings and values of other types all give the
    /// fallback.
    /// </summary>
    private static int ReadInt(object instance, string name, int fallback)
    {
        object? value = ReadMember(instance, name);
        return value is int number ? number : fallback;
    }

    /// <summary>
    /// Never returns null for a null instance or a failed read: it returns "(null)" or "(missing)"
    /// instead, which is why callers test with "is IDictionary", "is string" or "is true" rather
    /// than a null check. A successful read can still yield null.
    /// </summary>
    private static object? ReadMember(object instance, string name)
    {
        if (instance == null)
        {
            return "(null)";
        }

        return Reflect.TryRead(instance, name, out object value) ? value : "(missing)";
    }

    /// <summary>
    /// Third source: reuses a loaded dynamic TMP asset as the container. It enlarges and
    /// multi-atlases it, then bakes the probe from the file to prove the file supplies CJK glyphs.
    /// Only after that check passes is the file state recorded, which enables BakeForText for this
    /// asset.
    /// </summary>
    private static object? ExtendDynamicAssetWithFile(string fontPath, int collectionIndex, ManualLogSource? log)
    {
        if (string.IsNullOrEmpty(fontPath))
        {
            return null;
        }

        byte[]? bytes = ReadFontBytes(fontPath, log);
        if (bytes == null)
        {
            return null;
        }

        object? asset = FindExtendableFontAsset(log);
        if (asset == null)
        {
            log?.LogWarning("ElveLio CJK font: no dynamic TMP font asset to extend; falling back to OS font asset creation");
            return null;
        }

        PrepareExtendableAsset(asset, log);
        // BakeCharacters also returns true when nothing needed baking, so the lookup check
        // confirms that the probe is really present in the asset.
        if (!BakeCharacters(asset, bytes, collectionIndex, CjkProbe.ToString(), log)
            || !HasBakedCharacter(asset, CjkProbe))
        {
            log?.LogWarning("ElveLio CJK font: font file '" + fontPath + "' has no loadable CJK glyph");
            return null;
        }

        _cjkFileBacked = true;
        _cjkFontBytes = bytes;
        _cjkFontPath = fontPath;
        _cjkCollectionIndex = collectionIndex;
        log?.LogInfo("ElveLio CJK font: baking glyphs from '" + fontPath + "' into dynamic asset '" + ReadMember(asset, "name") + "'");
        return asset;
    }

    /// <summary>
    /// Second source: creates a fresh dynamic asset, then fills it only through the bake at
    /// OsSamplingPointSize, since its Font may just be a placeholder. Face info is refreshed
    /// afterwards so metrics come from the file.
    /// </summary>
    private static object? CreateDynamicAssetWithFile(string fontPath, int collectionIndex, ManualLogSource? log)
    {
        if (string.IsNullOrEmpty(fontPath))
        {
            return null;
        }

        byte[]? bytes = ReadFontBytes(fontPath, log);
        if (bytes == null)
        {
            return null;
        }

        object? asset = CreateDynamicFontAssetContainer(fontPath, log);
        if (asset == null)
        {
            return null;
        }

        if (!BakeCharacters(asset, bytes, collectionIndex, CjkProbe.ToString(), log, OsSamplingPointSize)
            || !HasBakedCharacter(asset, CjkProbe))
        {
            log?.LogWarning("ElveLio CJK font: font file '" + fontPath + "' has no loadable CJK glyph");
            return null;
        }

        // Must follow the bake, because the bake is what loads the file's face into FontEngine for
        // GetFaceInfo to read.
        RefreshFaceInfo(asset, log);
        _cjkFileBacked = true;
        _cjkFontBytes = bytes;
        _cjkFontPath = fontPath;
        _cjkCollectionIndex = collectionIndex;
        log?.LogInfo("ElveLio CJK font: built dynamic asset and baked glyphs from '" + fontPath + "'");
        return asset;
    }

    /// <summary>
    /// Builds an empty asset container. The file Font is preferred and an OS Arial font is the
    /// placeholder when the file cannot load as a Font; the sized factory is tried before the
    /// Font-only one.
    /// </summary>
    private static object? CreateDynamicFontAssetContainer(string fontPath, ManualLogSource? log)
    {
        Type? assetType = AccessTools.TypeByName("TMPro.TMP_FontAsset");
        Type? fontType = AccessTools.TypeByName("UnityEngine.Font");
        if (assetType == null || fontType == null)
        {
            return null;
        }

        object? runtimeFont = CreateFileFont(fontPath, log) ?? CreateOsFont("Arial");
        if (runtimeFont == null)
        {
            return null;
        }

        MethodInfo? sizedFactory = ResolveSizedFontFactory(assetType, fontType);
        if (sizedFactory != null)
        {
            object? created = TryCreateRaw(sizedFactory, BuildSizedFontArguments(sizedFactory, runtimeFont));
            if (created != null)
            {
                return created;
            }
        }

        MethodInfo? factory = assetType.GetMethod("CreateFontAsset", new[] { fontType });
        return factory == null ? null : TryCreateRaw(factory, new object[] { runtimeFont });
    }

    /// <summary>
    /// Unlike TryCreateFontAsset there is no probe check or tuning, since the container only gets
    /// its glyphs from the bake that follows.
    /// </summary>
    private static object? TryCreateRaw(MethodInfo method, object?[] arguments)
    {
        try
        {
            return method.Invoke(null, arguments);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Looks up the codepoint as uint in the internal character dictionary; if that member cannot
    /// be read as a dictionary, the answer is false.
    /// </summary>
    private static bool HasBakedCharacter(object asset, char character)
    {
        return ReadMember(asset, "m_CharacterLookupDictionary") is IDictionary lookup && lookup.Contains((uint)character);
    }

    // After LoadFontFace the asset's face info still belongs to the placeholder font it was created from.
    private static void RefreshFaceInfo(object asset, ManualLogSource? log)
    {
        // GetFaceInfo is fetched by name without a parameter list; when it is absent the asset
        // keeps its old face info.
        MethodInfo? getter = AccessTools.TypeByName("UnityEngine.TextCore.LowLevel.FontEngine")?
            .GetMethod("GetFaceInfo", BindingFlags.Public | BindingFlags.Static);
        if (getter == null)
        {
            return;
        }

        try
        {
            SetMember(asset, "faceInfo", getter.Invoke(null, null));
        }
        catch (Exception exception)
        {
            log?.LogWarning("ElveLio CJK font: cannot refresh face info: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Returns the recorded bytes when the same path was recorded before. Bytes are recorded only
    /// after a successful file bake, so if the second source fails, the third one reads the file
    /// again.
    /// </summary>
    private static byte[]? ReadFontBytes(string path, ManualLogSource? log)
    {
        if (_cjkFontBytes != null && string.Equals(_cjkFontPath, path, StringComparison.Ordinal))
        {
            return _cjkFontBytes;
        }

        try
        {
            if (!File.Exists(path))
            {
                log?.LogWarning("ElveLio CJK font: font file not found '" + path + "'");
                return null;
            }

            return File.ReadAllBytes(path);
        }
        catch (Exception exception)
        {
            log?.LogWarning("ElveLio CJK font: cannot read '" + path + "': " + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Considers only dynamic assets; the first whose name contains "Fallback" is preferred,
    /// otherwise the first dynamic one found.
    /// </summary>
    private static object? FindExtendableFontAsset(ManualLogSource? log)
    {
        Array? assets = LoadAllFontAssets();
        if (assets == null)
        {
            return null;
        }

        object? fallback = null;
        object? anyDynamic = null;
        foreach (object asset in assets)
        {
            if (asset == null || !IsDynamicAsset(asset))
            {
                continue;
            }

            anyDynamic ??= asset;
            string name = ReadMember(asset, "name")?.ToString() ?? string.Empty;
            if (fallback == null && name.IndexOf("Fallback", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                fallback = asset;
            }
        }

        return fallback ?? anyDynamic;
    }

    /// <summary>
    /// Compares the enum's name as text, so a marker string from ReadMember never counts as
    /// dynamic.
    /// </summary>
    private static bool IsDynamicAsset(object asset)
    {
        object? mode = ReadMember(asset, "atlasPopulationMode");
        return mode != null && string.Equals(mode.ToString(), "Dynamic", StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses Resources.FindObjectsOfTypeAll, which returns every loaded TMP_FontAsset, not only
    /// those used in the scene; null when either type cannot be found.
    /// </summary>
    private static Array? LoadAllFontAssets()
    {
        Type? type = AccessTools.TypeByName("TMPro.TMP_FontAsset");
        MethodInfo? find = AccessTools.TypeByName("UnityEngine.Resources")?.GetMethod("FindObjectsOfTypeAll", new[] { typeof(Type) });
        if (type == null || find == null)
        {
            return null;
        }

        return find.Invoke(null, new object[] { type }) as Array;
    }

    /// <summary>
    /// The atlas size written here is what TryCreateNextAtlas reads when it opens extra pages
    /// during a bake.
    /// </summary>
    private static void PrepareExtendableAsset(object asset, ManualLogSource? log)
    {
        SetMember(asset, "isMultiAtlasTexturesEnabled", true);
        SetMember(asset, "atlasWidth", ExtendedAtlasSize);
        SetMember(asset, "atlasHeight", ExtendedAtlasSize);
        log?.LogInfo("ElveLio CJK font: extendable asset '" + ReadMember(asset, "name") + "' multiAtlas=" + ReadMember(asset, "isMultiAtlasTexturesEnabled") + " atlasSize=" + ReadInt(asset, "atlasWidth", 0));
    }

    /// <summary>
    /// Opens a new Alpha8 page sized from atlasWidth and atlasHeight and stores it in the next
    /// slot. It resets the packing lists to one free rectangle covering the page and updates the
    /// asset's current page index. The ref parameters keep the caller's array and index in step
    /// with the asset.
    /// </summary>
    private static bool TryCreateNextAtlas(
        object asset,
        ref Array? atlasTextures,
        ref int atlasIndex,
        out object? atlas,
        IList? freeRects,
        IList? usedRects,
        ManualLogSource? log)
    {
        atlas = null;
        int width = ReadInt(asset, "atlasWidth", 0);
        int height = ReadInt(asset, "atlasHeight", 0);
        if (width <= 0 || height <= 0 || atlasTextures == null || freeRects == null || usedRects == null)
        {
            return false;
        }

        Type? textureType = AccessTools.TypeByName("UnityEngine.Texture2D");
        Type? formatType = AccessTools.TypeByName("UnityEngine.TextureFormat");
        if (textureType == null || formatType == null)
        {
            return false;
        }

        int newIndex = atlasIndex + 1;
        if (newIndex >= atlasTextures.Length)
        {
            // Doubles the array when the next slot is past its end, e.g. length 1 with index 0
            // becomes length 2; the asset's field is replaced so it holds the grown array.
            Array grown = Array.CreateInstance(atlasTextures.GetType().GetElementType()!, atlasTextures.Length * 2);
            Array.Copy(atlasTextures, grown, atlasTextures.Length);
            atlasTextures = grown;
            SetMember(asset, "m_AtlasTextures", grown);
        }

        try
        {
            object format = Enum.Parse(formatType, "Alpha8");
            // Creates the texture through the four-argument Texture2D constructor with mipmaps
            // turned off.
            object? texture = Activator.CreateInstance(textureType, width, height, format, false);
            if (texture == null)
            {
                return false;
            }

            freeRects.Clear();
            // For a 2048 page the free rectangle is created from (0, 0, 2047, 2047).
            freeRects.Add(CreateGlyphRect(freeRects, 0, 0, width - 1, height - 1));
            usedRects.Clear();
            atlasTextures.SetValue(texture, newIndex);
            atlasIndex = newIndex;
            SetMember(asset, "m_AtlasTextureIndex", newIndex);
            atlas = texture;
            log?.LogInfo("ElveLio CJK font: opened atlas #" + newIndex + " (" + width + "x" + height + ")");
            return true;
        }
        catch (Exception exception)
        {
            log?.LogWarning("ElveLio CJK font: cannot create atlas: " + exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Takes the element type from the generic list so the rectangle matches what the list holds;
    /// for a non-generic list it falls back to GlyphRect looked up by name.
    /// </summary>
    private static object CreateGlyphRect(IList rects, int x, int y, int width, int height)
    {
        Type elementType = rects.GetType().IsGenericType ? rects.GetType().GetGenericArguments()[0] : AccessTools.TypeByName("UnityEngine.TextCore.GlyphRect")!;
        return Activator.CreateInstance(elementType, x, y, width, height)!;
    }

    private static void SetMember(object instance, string name, object value)
    {
        Reflect.Write(instance, name, value);
    }

    /// <summary>
    /// Returns true when there is nothing to do: a null input, empty text, or every character
    /// already present. It returns false when asset internals, FontEngine APIs or the face cannot
    /// be used. Otherwise it loads the face from the bytes and packs each missing glyph into the
    /// current page, opening a new page when one fills. It then registers the glyphs and characters
    /// and uploads the last page.
    /// </summary>
    private static bool BakeCharacters(object asset, byte[] bytes, int collectionIndex, string text, ManualLogSource? log, int pointSizeOverride = 0)
    {
        if (asset == null || bytes == null || string.IsNullOrEmpty(text))
        {
            return true;
        }

        Type? fontEngine = AccessTools.TypeByName("UnityEngine.TextCore.LowLevel.FontEngine");
        if (fontEngine == null)
        {
            ReportBakeFailure(log, "FontEngine type not found");
            return false;
        }

        // If either lookup dictionary is not built yet, EnsureLookup asks the asset to read its
        // definition, which creates them.
        IDictionary? charLookup = EnsureLookup(asset, "m_CharacterLookupDictionary");
        IDictionary? glyphLookup = EnsureLookup(asset, "m_GlyphLookupDictionary");
        IList? charTable = ReadMember(asset, "m_CharacterTable") as IList;
        IList? glyphTable = ReadMember(asset, "m_GlyphTable") as IList;
        IList? freeRects = ReadMember(asset, "m_FreeGlyphRects") as IList;
        IList? usedRects = ReadMember(asset, "m_UsedGlyphRects") as IList;
        Array? atlasTextures = ReadMember(asset, "m_AtlasTextures") as Array;
        if (charLookup == null || glyphLookup == null || charTable == null || glyphTable == null || freeRects == null || usedRects == null || atlasTextures == null || atlasTextures.Length == 0)
        {
            ReportBakeFailure(log, "font asset internals unavailable (charLookup=" + (charLookup != null) + " glyphLookup=" + (glyphLookup != null) + " charTable=" + (charTable != null) + " glyphTable=" + (glyphTable != null) + " rects=" + (freeRects != null && usedRects != null) + " atlas=" + (atlasTextures != null) + ")");
            return false;
        }

        // An unreadable or out-of-range page index is clamped to 0.
        int atlasIndex = ReadInt(asset, "m_AtlasTextureIndex", 0);
        if (atlasIndex < 0 || atlasIndex >= atlasTextures.Length)
        {
            atlasIndex = 0;
        }

        object? atlas = atlasTextures.GetValue(atlasIndex);
        if (atlas == null)
        {
            return false;
        }

        // Dynamic assets may carry a 0x0 placeholder; size it like the engine would have
        if (ReadInt(atlas, "width", 0) <= 0 || ReadInt(atlas, "height", 0) <= 0)
        {
            // The target size comes from the asset's atlas size fields, or 1024 by 1024 when they
            // cannot be read.
            int width = ReadInt(asset, "m_AtlasWidth", 1024);
            int height = ReadInt(asset, "m_AtlasHeight", 1024);
            try
            {
                atlas.GetType().GetMethod("Resize", new[] { typeof(int), typeof(int) })?.Invoke(atlas, new object[] { width, height });
                MethodInfo? resetAtlas = FindMethod(fontEngine, "ResetAtlasTexture", 1);
                resetAtlas?.Invoke(null, new object[] { atlas });
            }
            catch (Exception exception)
            {
                ReportBakeFailure(log, "atlas resize failed: " + exception.GetType().Name);
                return false;
            }
        }

        int padding = ReadInt(asset, "m_AtlasPadding", 9);
        object? renderMode = ReadMember(asset, "m_AtlasRenderMode");
        // An override wins, as with the 48 used for a new container. Otherwise the size comes from
        // the face info, and 90 is used when no positive int can be read.
        int pointSize = pointSizeOverride > 0 ? pointSizeOverride : ReadInt(ReadMember(asset, "m_FaceInfo"), "pointSize", SamplingPointSize);
        if (pointSize <= 0)
        {
            pointSize = SamplingPointSize;
        }

        // Each UTF-16 code unit is treated as its own codepoint; repeats of one character appear
        // more than once here, and the Contains check inside the loop skips them once the first is
        // added.
        var missing = new List<uint>();
        foreach (char character in text)
        {
            if (!charLookup.Contains((uint)character))
            {
                missing.Add((uint)character);
            }
        }

        if (missing.Count == 0)
        {
            return true;
        }

        MethodInfo? getGlyphIndex = FindMethod(fontEngine, "GetGlyphIndex", 1);
        // FontEngine methods are matched by name and parameter count alone, so no TextCore
        // signature types are needed.
        MethodInfo? addGlyph = FindMethod(fontEngine, "TryAddGlyphToTexture", 8);
        MethodInfo? initialize = FindMethod(fontEngine, "InitializeFontEngine", 0);
        if (getGlyphIndex == null || addGlyph == null)
        {
            ReportBakeFailure(log, "FontEngine glyph APIs unavailable (getGlyphIndex=" + (getGlyphIndex != null) + " addGlyphToTexture=" + (addGlyph != null) + ")");
            return false;
        }

        try
        {
            initialize?.Invoke(null, null);
            // Every GetGlyphIndex and TryAddGlyphToTexture call below works on the face loaded
            // here, so it has to precede the loop.
            if (!TryLoadFace(fontEngine, bytes, pointSize, collectionIndex, log))
            {
                return false;
            }

            if (!_bakeProgressLogged)
            {
                _bakeProgressLogged = true;
                log?.LogInfo("ElveLio font bake: face loaded (pointSize=" + pointSize + "), packing " + missing.Count + " glyph(s)");
            }

            ParameterInfo[] addParameters = addGlyph.GetParameters();
            // The packing heuristic for TryAddGlyphToTexture's third parameter.
            object packingMode = Enum.Parse(addParameters[2].ParameterType, "BestShortSideFit");
            // The asset's own render mode is kept when it reads as an enum; otherwise SDFAA is
            // parsed from the parameter type at position 5.
            if (renderMode is not Enum)
            {
                renderMode = Enum.Parse(addParameters[5].ParameterType, "SDFAA");
            }

            Type? characterType = AccessTools.TypeByName("TMPro.TMP_Character");
            Type? fontAssetType = AccessTools.TypeByName("TMPro.TMP_FontAsset");
            IList? glyphIndexList = ReadMember(asset, "m_GlyphIndexList") as IList;
            IList? glyphIndexListNewlyAdded = ReadMember(asset, "m_GlyphIndexListNewlyAdded") as IList;
            bool allowMultiAtlas = ReadMember(asset, "isMultiAtlasTexturesEnabled") is true;
            int addedCount = 0;
            object? sampleGlyph = null;
            foreach (uint unicode in missing)
            {
                if (charLookup.Contains(unicode))
                {
                    continue;
                }

                uint glyphIndex;
                try
                {
                    glyphIndex = (uint)getGlyphIndex.Invoke(null, new object[] { unicode })!;
                }
                catch (Exception)
                {
                    continue;
                }

                // Glyph index 0 means the face has no glyph for this codepoint; the character
                // stays missing and may be retried on a later bake.
                if (glyphIndex == 0)
                {
                    continue;
                }

                // A codepoint that maps to a glyph already in the asset only gets a character
                // entry, with no new atlas space used.
                if (glyphLookup.Contains(glyphIndex))
                {
                    AddCharacter(charTable, charLookup, characterType, fontAssetType, asset, unicode, glyphLookup[glyphIndex]);
                    addedCount++;
                    continue;
                }

                // The last slot receives the packed glyph, because Invoke copies out parameters
                // back into the arguments array.
                object?[] arguments = { glyphIndex, padding, packingMode, freeRects, usedRects, renderMode, atlas, null };
                bool added;
                try
                {
                    added = (bool)addGlyph.Invoke(null, arguments)!;
                }
                catch (Exception)
                {
                    continue;
                }

                object? glyph = arguments[7];
                // A new page is opened only when packing failed and multi-atlas is enabled, and
                // the glyph is retried just once on it.
                if (!added && allowMultiAtlas && TryCreateNextAtlas(asset, ref atlasTextures, ref atlasIndex, out object? nextAtlas, freeRects, usedRects, log))
                {
                    // The full page may hold glyphs packed in this call, so it is uploaded before
                    // the bake moves on.
                    ApplyTexture(atlas);
                    atlas = nextAtlas;
                    arguments = new object?[] { glyphIndex, padding, packingMode, freeRects, usedRects, renderMode, atlas, null };
                    try
                    {
                        added = (bool)addGlyph.Invoke(null, arguments)!;
                    }
                    catch (Exception)
                    {
                        added = false;
                    }

                    glyph = arguments[7];
                }

                // A glyph that fits nowhere, even after a retry, is skipped, leaving the character
                // missing.
                if (!added || glyph == null)
                {
                    continue;
                }

                // Records which page the glyph lives on, so it is read from the matching atlas
                // texture.
                SetGlyphAtlasIndex(glyph, atlasIndex);
                glyphTable.Add(glyph);
                glyphLookup[glyphIndex] = glyph;
                AddCharacter(charTable, charLookup, characterType, fontAssetType, asset, unicode, glyph);
                // Both index lists are optional and only appended to when the asset has them.
                if (glyphIndexList != null)
                {
                    glyphIndexList.Add(glyphIndex);
                }

                if (glyphIndexListNewlyAdded != null)
                {
                    glyphIndexListNewlyAdded.Add(glyphIndex);
                }

                sampleGlyph ??= glyph;
                addedCount++;
            }

            if (addedCount > 0)
            {
                // The last atlas used is uploaded here; a page filled earlier in this call was
                // uploaded when the bake moved on. The material gets page 0, because TMP reads
                // glyphs on later pages from the atlas array through the glyph's atlas index.
                ApplyTexture(atlas);
                object renderTexture = atlasTextures.Length > 0 ? atlasTextures.GetValue(0)! : atlas;
                EnsureMaterialTexture(asset, renderTexture);
            }

            // Logged once, with the first glyph of this call used to sample its atlas pixels.
            ReportBakeDetail(asset, atlas, addedCount, missing.Count, sampleGlyph, log);
            return true;
        }
        catch (Exception exception)
        {
            log?.LogWarning("ElveLio font bake error: " + exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Tries the character constructor that also takes the font asset, then the one with only
    /// codepoint and glyph. The lookup entry for the codepoint is set, replacing any earlier one.
    /// </summary>
    private static void AddCharacter(
        IList charTable,
        IDictionary charLookup,
        Type? characterType,
        Type? fontAssetType,
        object asset,
        uint unicode,
        object glyph)
    {
        if (characterType == null || glyph == null)
        {
            return;
        }

        object? character = null;
        if (fontAssetType != null)
        {
            try
            {
                character = Activator.CreateInstance(characterType, unicode, asset, glyph);
            }
            catch (Exception)
            {
                character = null;
            }
        }

        character ??= Activator.CreateInstance(characterType, unicode, glyph);
        charTable.Add(character);
        charLookup[unicode] = character;
    }

    /// <summary>
    /// Best-effort: a glyph type without a writable atlasIndex property keeps its default, and any
    /// failure is ignored.
    /// </summary>
    private static void SetGlyphAtlasIndex(object glyph, int atlasIndex)
    {
        try
        {
            PropertyInfo? property = glyph.GetType().GetProperty("atlasIndex", BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(glyph, atlasIndex, null);
            }
        }
        catch (Exception)
        {
        }
    }

    // One-shot diagnostic: separates "geometry maps wrong codepoints" (chars added, glyph fine)
    // from "atlas pixels are blank" (maxAlpha=0) vs "material samples the wrong texture"
    private static void ReportBakeDetail(object asset, object atlas, int added, int missing, object? glyph, ManualLogSource? log)
    {
        // Only the first bake that reaches this point logs details; later bakes say nothing here.
        if (_bakeDetailLogged)
        {
            return;
        }

        _bakeDetailLogged = true;
        object? material = ReadMember(asset, "material");
        object? materialTexture = material == null ? null : ReadMember(material, "mainTexture");
        // sameTexture is a reference comparison between the material's main texture and the page
        // that was just filled.
        log?.LogInfo("ElveLio font bake detail: added=" + added + "/" + missing + " atlas=" + ReadMember(atlas, "name") + " " + ReadInt(atlas, "width", 0) + "x" + ReadInt(atlas, "height", 0) + " format=" + ReadMember(atlas, "format") + " readable=" + ReadMember(atlas, "isReadable") + " material=" + ReadMember(material, "name") + " mainTexture=" + ReadMember(materialTexture, "name") + " sameTexture=" + (materialTexture == atlas) + " maxAlpha=" + MaxAlphaInRect(atlas, glyph));
    }

    // Reads only the glyph's atlas region, not the whole atlas
    private static int MaxAlphaInRect(object? atlas, object? glyph)
    {
        // Returns -1 when there is no atlas, glyph, rectangle or GetPixel method, otherwise the
        // highest alpha scaled to 0..255, e.g. an alpha of 0.5 gives 127.
        if (atlas == null || glyph == null)
        {
            return -1;
        }

        object? rect = ReadMember(glyph, "glyphRect");
        if (rect == null || rect is string)
        {
            return -1;
        }

        int x = ReadInt(rect, "x", 0);
        int y = ReadInt(rect, "y", 0);
        int width = ReadInt(rect, "width", 0);
        int height = ReadInt(rect, "height", 0);
        if (width <= 0 || height <= 0)
        {
            return -1;
        }

        MethodInfo? getPixel = atlas.GetType().GetMethod("GetPixel", new[] { typeof(int), typeof(int) });
        if (getPixel == null)
        {
            return -1;
        }

        int max = 0;
        for (int px = x; px < x + width; px++)
        {
            for (int py = y; py < y + height; py++)
            {
                try
                {
                    object? pixelAlpha = ReadMember(getPixel.Invoke(atlas, new object[] { px, py })!, "a");
                    if (pixelAlpha is float alpha)
                    {
                        int scaled = (int)(alpha * 255f);
                        if (scaled > max)
                        {
                            max = scaled;
                        }
                    }
                }
                catch (Exception)
                {
                    // The first exception ends the scan early and returns the maximum found so
                    // far.
                    return max;
                }
            }
        }

        return max;
    }

    /// <summary>
    /// Returns the existing dictionary when there is one; otherwise it calls
    /// ReadFontAssetDefinition once and reads the field again, giving null if that call throws.
    /// </summary>
    private static IDictionary? EnsureLookup(object asset, string fieldName)
    {
        if (ReadMember(asset, fieldName) is IDictionary existing)
        {
            return existing;
        }

        MethodInfo? load = asset.GetType().GetMethod("ReadFontAssetDefinition", BindingFlags.Public | BindingFlags.Instance);
        try
        {
            load?.Invoke(asset, null);
        }
        catch (Exception)
        {
            return null;
        }

        return ReadMember(asset, fieldName) as IDictionary;
    }

    /// <summary>
    /// Apply(false, false) uploads the pixels without rebuilding mipmaps and keeps the texture
    /// readable, so later bakes can write to it again; failures are ignored.
    /// </summary>
    private static void ApplyTexture(object texture)
    {
        MethodInfo? apply = texture.GetType().GetMethod("Apply", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(bool), typeof(bool) }, null);
        try
        {
            apply?.Invoke(texture, new object[] { false, false });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Points the asset's material at the given texture through the mainTexture property, or
    /// through SetTexture on "_MainTex" when that property cannot be written. It does nothing if
    /// the material is missing or already uses the texture.
    /// </summary>
    private static void EnsureMaterialTexture(object asset, object atlas)
    {
        try
        {
            object? material = ReadMember(asset, "material");
            if (material == null || material is string)
            {
                return;
            }

            if (ReadMember(material, "mainTexture") == atlas)
            {
                return;
            }

            PropertyInfo? property = material.GetType().GetProperty("mainTexture", BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(material, atlas, null);
                return;
            }

            Type? textureType = AccessTools.TypeByName("UnityEngine.Texture");
            if (textureType == null)
            {
                return;
            }

            material.GetType().GetMethod("SetTexture", new[] { typeof(string), textureType })
                ?.Invoke(material, new object[] { "_MainTex", atlas });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Uses the face-index overload when the index is above 0; otherwise it uses the plain
    /// overload. Any non-success result is retried with the indexed overload, so for index 0 a
    /// failed plain load is repeated with (bytes, size, 0).
    /// </summary>
    private static bool TryLoadFace(Type fontEngine, byte[] bytes, int pointSize, int faceIndex, ManualLogSource? log)
    {
        MethodInfo? withIndex = fontEngine.GetMethod("LoadFontFace", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(byte[]), typeof(int), typeof(int) }, null);
        MethodInfo? plain = fontEngine.GetMethod("LoadFontFace", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(byte[]), typeof(int) }, null);
        object? error = null;
        try
        {
            if (faceIndex > 0 && withIndex != null)
            {
                error = withIndex.Invoke(null, new object[] { bytes, pointSize, faceIndex });
            }
            else if (plain != null)
            {
                error = plain.Invoke(null, new object[] { bytes, pointSize });
            }

            if (!IsSuccess(error) && withIndex != null)
            {
                error = withIndex.Invoke(null, new object[] { bytes, pointSize, faceIndex });
            }
        }
        catch (Exception exception)
        {
            ReportBakeFailure(log, "LoadFontFace threw " + exception.GetType().Name);
            return false;
        }

        if (!IsSuccess(error))
        {
            ReportBakeFailure(log, "LoadFontFace returned " + (error?.ToString() ?? "null") + " (bytes=" + (bytes?.Length ?? 0) + ", pointSize=" + pointSize + ")");
            return false;
        }

        return true;
    }

    // A silent return false in the self-bake path is undiagnosable from the log, so the
    // first failure reason is reported once
    private static void ReportBakeFailure(ManualLogSource? log, string reason)
    {
        // Only the first failure reason from any bake is logged.
        if (_bakeDiagnosticReported)
        {
            return;
        }

        _bakeDiagnosticReported = true;
        log?.LogWarning("ElveLio font bake: " + reason);
    }

    /// <summary>
    /// Compares the FontEngine error enum by name; a null result is not success.
    /// </summary>
    private static bool IsSuccess(object? error)
    {
        return error != null && string.Equals(error.ToString(), "Success", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the first method found with this name and parameter count, public or not; among
    /// same-count overloads the one reflection lists first is used.
    /// </summary>
    private static MethodInfo? FindMethod(Type type, string name, int parameterCount)
    {
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
        {
            if (method.Name == name && method.GetParameters().Length == parameterCount)
            {
                return method;
            }
        }

        return null;
    }
}
