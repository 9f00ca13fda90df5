/*
 * Looks up display text by key and returns the En or the Ja form of it. The choice uses the user's
 * UiCulture setting or, when that is blank, the current UI culture. The text pairs live in one
 * static table built once, and a key missing from it comes back as the key itself, so a missing
 * entry shows its raw key instead of failing. Each constructed instance is published through the
 * static Current for code that has no injected one, and the tray labels are exposed as properties.
 */
using System.Globalization;

using Localization;
using SolviTia.Core.Services;

namespace SolviTia.App.Localization;

public sealed class UiStrings
{
    /// <summary>
    /// Each constant holds its own identifier as its value, so callers can pass it to the indexer.
    /// Whether a constant has an entry depends on the table's key strings; one without an entry
    /// comes back unchanged.
    /// </summary>
    public const string SignOutButton = nameof(SignOutButton);
    public const string ConnectionConnectedModeParallel = nameof(ConnectionConnectedModeParallel);
    public const string ConnectionConnectedGeneric = nameof(ConnectionConnectedGeneric);
    public const string ConnectionStateOff = nameof(ConnectionStateOff);
    public const string ConnectionStateConnecting = nameof(ConnectionStateConnecting);
    public const string ConnectionStateDisconnecting = nameof(ConnectionStateDisconnecting);
    public const string ButtonDisconnect = nameof(ButtonDisconnect);
    public const string ButtonConnect = nameof(ButtonConnect);
    public const string SignInErrorConfigMissingAccountLogin = nameof(SignInErrorConfigMissingAccountLogin);
    public const string ApiUnauthorizedDefault = nameof(ApiUnauthorizedDefault);
    public const string SignInErrorShimRestart = nameof(SignInErrorShimRestart);
    public const string ApiUnauthorizedBearerExpired = nameof(ApiUnauthorizedBearerExpired);
    public const string ApiForbiddenDeviceLimit = nameof(ApiForbiddenDeviceLimit);
    public const string ApiForbiddenSubscriptionExpired = nameof(ApiForbiddenSubscriptionExpired);
    public const string ApiForbiddenAccountInactive = nameof(ApiForbiddenAccountInactive);
    public const string ApiForbiddenConfigPanelUnreachable = nameof(ApiForbiddenConfigPanelUnreachable);
    public const string ApiForbiddenGenericFallback = nameof(ApiForbiddenGenericFallback);
    public const string ApiTooManyRequests = nameof(ApiTooManyRequests);
    public const string ApiRequestTimedOut = nameof(ApiRequestTimedOut);

    /// <summary>
    /// Read on every lookup rather than cached, so a change to UiCulture applies to the next string
    /// fetched.
    /// </summary>
    private readonly IUserSettings _settings;

    public UiStrings(IUserSettings settings)
    {
        _settings = settings;
        // Each construction overwrites Current, so if more than one instance is made, static
        // callers see the last one.
        Current = this;
    }

    /// <summary>The instance DI made, for code that is not handed one (the tray texts).</summary>
    public static UiStrings Current { get; private set; } = null!;

    /// <summary>The tray's open and exit labels, under the keys whose English text the tray starts with.</summary>
    public string Tray_MenuOpen => this[StringTable.GetString189()];

    /// <summary>
    /// Computed on every read, so it follows the current culture setting; like the open label, it
    /// returns its key string if the table has no entry.
    /// </summary>
    public string Tray_MenuExit => this[StringTable.GetString191()];

    /// <summary>
    /// Returns the key unchanged when it is unknown, so a mistyped key comes back verbatim.
    /// Otherwise it returns the Ja text when the culture name starts with the table's prefix
    /// string, ignoring case, and the En text in every other case.
    /// </summary>
    public string this[string key]
    {
        get
        {
            if (!Texts.TryGetValue(key, out var text))
            {
                return key;
            }

            // The culture is checked only after the key is found, so an unknown key needs no
            // settings read. The comparison is ordinal and case-insensitive, so the casing of the
            // stored setting does not matter.
            if (!GetCultureName().StartsWith(StringTable.GetString083(), StringComparison.OrdinalIgnoreCase))
            {
                return text.En;
            }

            return text.Ja;
        }
    }

    /// <summary>
    /// A user-set culture wins over the system one. Whitespace around it is trimmed, and a null,
    /// empty or whitespace-only setting falls back to the calling thread's CurrentUICulture.Name.
    /// </summary>
    private string GetCultureName()
    {
        var culture = _settings.UiCulture?.Trim();
        if (string.IsNullOrEmpty(culture))
        {
            return CultureInfo.CurrentUICulture.Name;
        }

        return culture;
    }

    /// <summary>
    /// Built once when the type is first used and shared by every instance. Index initializers
    /// assign through the dictionary's setter, so a repeated key would silently replace the earlier
    /// pair instead of throwing. Some entries reuse the key string as the En text, a few hold the
    /// same string in both slots so both cultures show identical text, and two keys share one pair.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ja)> Texts = new()
    {
        [StringTable.GetString084()] = (StringTable.GetString078(), StringTable.GetString078()),
        [StringTable.GetString036()] = (StringTable.GetString036(), StringTable.GetString085()),
        [StringTable.GetString035()] = (StringTable.GetString035(), StringTable.GetString086()),
        [StringTable.GetString087()] = (StringTable.GetString088(), StringTable.GetString089()),
        [StringTable.GetString090()] = (StringTable.GetString091(), StringTable.GetString092()),
        [StringTable.GetString093()] = (StringTable.GetString094(), StringTable.GetString095()),
        [StringTable.GetString001()] = (StringTable.GetString001(), StringTable.GetString096()),
        [StringTable.GetString002()] = (StringTable.GetString002(), StringTable.GetString097()),
        [StringTable.GetString098()] = (StringTable.GetString099(), StringTable.GetString100()),
        [StringTable.GetString101()] = (StringTable.GetString101(), StringTable.GetString102()),
        [StringTable.GetString003()] = (StringTable.GetString103(), StringTable.GetString104()),
        [StringTable.GetString105()] = (StringTable.GetString105(), StringTable.GetString106()),
        [StringTable.GetString107()] = (StringTable.GetString107(), StringTable.GetString108()),
        [StringTable.GetString109()] = (StringTable.GetString109(), StringTable.GetString110()),
        [StringTable.GetString111()] = (StringTable.GetString111(), StringTable.GetString112()),
        [StringTable.GetString113()] = (StringTable.GetString113(), StringTable.GetString114()),
        [StringTable.GetString115()] = (StringTable.GetString115(), StringTable.GetString116()),
        [StringTable.GetString117()] = (StringTable.GetString118(), StringTable.GetString119()),
        [StringTable.GetString120()] = (StringTable.GetString121(), StringTable.GetString122()),
        [StringTable.GetString123()] = (StringTable.GetString124(), StringTable.GetString125()),
        [StringTable.GetString126()] = (StringTable.GetString127(), StringTable.GetString128()),
        [StringTable.GetString129()] = (StringTable.GetString130(), StringTable.GetString131()),
        [StringTable.GetString132()] = (StringTable.GetString133(), StringTable.GetString134()),
        [StringTable.GetString135()] = (StringTable.GetString136(), StringTable.GetString137()),
        [StringTable.GetString138()] = (StringTable.GetString138(), StringTable.GetString139()),
        [StringTable.GetString140()] = (StringTable.GetString141(), StringTable.GetString142()),
        [StringTable.GetString143()] = (StringTable.GetString144(), StringTable.GetString144()),
        [StringTable.GetString145()] = (StringTable.GetString146(), StringTable.GetString147()),
        [StringTable.GetString053()] = (StringTable.GetString148(), StringTable.GetString149()),
        [StringTable.GetString048()] = (StringTable.GetString150(), StringTable.GetString151()),
        [StringTable.GetString040()] = (StringTable.GetString152(), StringTable.GetString153()),
        [StringTable.GetString039()] = (StringTable.GetString154(), StringTable.GetString155()),
        [StringTable.GetString042()] = (StringTable.GetString156(), StringTable.GetString157()),
        [StringTable.GetString044()] = (StringTable.GetString158(), StringTable.GetString159()),
        [StringTable.GetString046()] = (StringTable.GetString160(), StringTable.GetString161()),
        [StringTable.GetString051()] = (StringTable.GetString162(), StringTable.GetString163()),
        [StringTable.GetString164()] = (StringTable.GetString165(), StringTable.GetString166()),
        [StringTable.GetString049()] = (StringTable.GetString167(), StringTable.GetString168()),
        [StringTable.GetString028()] = (StringTable.GetString169(), StringTable.GetString170()),
        [StringTable.GetString029()] = (StringTable.GetString171(), StringTable.GetString172()),
        [StringTable.GetString034()] = (StringTable.GetString173(), StringTable.GetString174()),
        [StringTable.GetString033()] = (StringTable.GetString175(), StringTable.GetString176()),
        [StringTable.GetString030()] = (StringTable.GetString167(), StringTable.GetString168()),
        [StringTable.GetString177()] = (StringTable.GetString178(), StringTable.GetString179()),
        [StringTable.GetString180()] = (StringTable.GetString181(), StringTable.GetString182()),
        [StringTable.GetString183()] = (StringTable.GetString184(), StringTable.GetString185()),
        [StringTable.GetString186()] = (StringTable.GetString187(), StringTable.GetString188()),
        [StringTable.GetString189()] = (StringTable.GetString079(), StringTable.GetString190()),
        [StringTable.GetString191()] = (StringTable.GetString080(), StringTable.GetString192()),
        [StringTable.GetString193()] = (StringTable.GetString194(), StringTable.GetString195()),
        [StringTable.GetString196()] = (StringTable.GetString197(), StringTable.GetString198()),
        [StringTable.GetString027()] = (StringTable.GetString199(), StringTable.GetString200()),
        [StringTable.GetString201()] = (StringTable.GetString052(), StringTable.GetString052()),
    };
}
