/*
 * Holds the constant version and family strings identifying the Wayfarer core.
 */
namespace Wayfarer.Core;
public static class WayfarerIdentity { public const string Version = "0.5.12"; public const string Family = "Mischief"; }
