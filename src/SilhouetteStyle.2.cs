using BepInEx.Configuration;
using UnityEngine;
using Configs;
using static Warband.Plugin;

namespace Warband;

/// <summary>
/// How trophy silhouettes are drawn; AlwaysOnTop draws over everything else.
/// </summary>
public enum SilhouetteStyle
{
	Fill,
	Outline,
	AlwaysOnTop,
}
