/*
 * Settings of the plug-in, with their defaults; LogSettings writes them all to the log at start.
 */
using System.Configuration;

namespace Resto.Front.Api.IxteTra.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is locked, and every
        /// caller shares this one object.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Base address of every hotel request; Url trims trailing slashes before appending the
        /// provider segment, so the address ends up the same with or without a trailing slash.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("http://localhost:8085/")]
        public string server
        {
            get => (string)this[nameof(server)];
            set => this[nameof(server)] = value;
        }

        /// <summary>
        /// CreateClient puts this value into the X-Api-Key header of each request.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string api_key
        {
            get => (string)this[nameof(api_key)];
            set => this[nameof(api_key)] = value;
        }

        /// <summary>
        /// X and Y are the screen coordinates that every PluginWindow uses for its Left and Top.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int X
        {
            get => (int)this[nameof(X)];
            set => this[nameof(X)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Y
        {
            get => (int)this[nameof(Y)];
            set => this[nameof(Y)] = value;
        }

        /// <summary>
        /// Path segment placed between server and the endpoint: with the defaults, a guest search
        /// goes to the path /1/guests?roomNumber=….
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public string service_provider_id
        {
            get => (string)this[nameof(service_provider_id)];
            set => this[nameof(service_provider_id)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("RUB")]
        public string currency
        {
            get => (string)this[nameof(currency)];
            set => this[nameof(currency)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool fz_54
        {
            get => (bool)this[nameof(fz_54)];
            set => this[nameof(fz_54)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("IxviNex Credit")]
        public string credit_payment_key
        {
            get => (string)this[nameof(credit_payment_key)];
            set => this[nameof(credit_payment_key)] = value;
        }

        /// <summary>
        /// Percent of the primary screen width; no bounds are applied, so a value above 100 opens a
        /// window wider than the screen.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("60")]
        public int window_width_percent
        {
            get => (int)this[nameof(window_width_percent)];
            set => this[nameof(window_width_percent)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("60")]
        public int window_height_percent
        {
            get => (int)this[nameof(window_height_percent)];
            set => this[nameof(window_height_percent)] = value;
        }

        /// <summary>
        /// Applied as the WPF FontSize of every PluginWindow, in device-independent units.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("16")]
        public int font_size
        {
            get => (int)this[nameof(font_size)];
            set => this[nameof(font_size)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("IxviNex Deposit")]
        public string deposit_payment_key
        {
            get => (string)this[nameof(deposit_payment_key)];
            set => this[nameof(deposit_payment_key)] = value;
        }
    }
}
