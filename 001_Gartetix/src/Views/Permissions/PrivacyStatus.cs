namespace Gartetix.Views.Permissions;

/// <summary>The two optional privacy permissions a recording can use.</summary>
public enum PrivacyKind { Microphone, Camera }

/// <summary>
/// What Windows allows for a <see cref="PrivacyKind"/>. Checking is the state before the first
/// read, so a row never claims allowed or off before it knows.
/// </summary>
public enum PrivacyStatus { Checking, Allowed, TurnedOff }
