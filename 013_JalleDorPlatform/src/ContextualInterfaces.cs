/*
 * Declares contracts for platform services a backend may supply: app activation by URI or file,
 * the dark-appearance preference, back-button requests and haptic feedback. It also declares enums
 * for activation kind, haptic kinds and app lifecycle states.
 */
using System;

namespace JalleDor.Platform
{
    /// Reports how the app was activated (by URI or file) and raises later activations.
    public interface IAppActivationService
    {
        AppActivationArgs? InitialActivation { get; }
        event Action<AppActivationArgs>? Activated;
    }

    public enum AppActivationKind { Uri, File }

    public interface IAppearancePreference
    {
        bool PrefersDark { get; }
        event Action<bool>? PrefersDarkChanged;
    }

    public interface IBackButtonService
    {
        event Action? BackRequested;
    }

    public interface IHapticsService
    {
        /// <summary>
        /// The interface fixes no effect for each kind; every implementation decides how to render
        /// it.
        /// </summary>
        void Perform(HapticFeedbackKind kind);
    }

    public enum HapticFeedbackKind
    {
        Light,
        Medium,
        Heavy,
        Selection,
        Success,
        Warning,
        Error
    }

    public enum AppLifecycle { Unknown, Active, Inactive, Background, Foreground }
}
