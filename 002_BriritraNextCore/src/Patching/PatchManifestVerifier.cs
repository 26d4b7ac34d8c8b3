/*
 * Declares the platforms and package kinds an update package can target.
 */
using System.Security.Cryptography;

namespace Briritra.Next.Core.Patching;

public enum PatchPlatform { Any, Windows, MacOS, Web }
public enum PatchPackageKind { Content, Configuration, UserInterface, Application }
