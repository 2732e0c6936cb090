/*
 * Supplies the window's shared brushes. A nested factory class holds one builder per colour, and
 * InitializeResources registers each builder as a deferred entry in the window's resource
 * dictionary under a string key, so brushes are built on lookup rather than at registration. A
 * private four-value mode enum is also declared.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace FD2TestUtility;
public partial class MainWindow : Window
{
    /// <summary>
    /// Every builder ignores its service-provider argument. The parameter exists so the method
    /// group matches the factory delegate that AddDeferred takes. Each call allocates a new
    /// SolidColorBrush.
    /// </summary>
    private static class BrushFactory
    {
        public static object BuildSlateBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFF0F172A)
            };
        }

        public static object BuildCharcoalBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFF111827)
            };
        }

        public static object BuildMidnightBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFF162137)
            };
        }

        /// <summary>
        /// This packs the same colour value as BuildSlateBrush, so BgPage and BgCard resolve to
        /// equal colours but to separate brush objects. Changing one key's colour means editing
        /// only its own builder.
        /// </summary>
        public static object BuildSlateBrushCopy(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFF0F172A)
            };
        }

        public static object BuildNavyBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFF233047)
            };
        }

        public static object BuildSlateGrayBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFF334155)
            };
        }

        public static object BuildWhiteBrush(IServiceProvider serviceProvider)
        {
            // uint.MaxValue sets all four bytes of the packed colour value to 0xFF.
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(uint.MaxValue)
            };
        }

        public static object BuildLightGrayBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFFE5E7EB)
            };
        }

        public static object BuildBlueBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFF2563EB)
            };
        }

        public static object BuildDeepBlueBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFF1D4ED8)
            };
        }

        public static object BuildMutedBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(0xFF94A3B8)
            };
        }
    }

    /// <summary>
    /// Registers the builders under the keys that the other windows give the same colours.
    /// </summary>
    private void InitializeResources()
    {
        // The direct cast throws InvalidCastException, rather than yielding null, if Resources is
        // not a ResourceDictionary.
        var resources = (ResourceDictionary)Resources;
        // Each key is bound to a builder rather than to a brush, so the brush is constructed only
        // when the key is first looked up. Lookups must use these exact key strings.
        resources.AddDeferred("BgPage", BrushFactory.BuildSlateBrush);
        resources.AddDeferred("BgPanel", BrushFactory.BuildCharcoalBrush);
        resources.AddDeferred("BgSubPanel", BrushFactory.BuildMidnightBrush);
        resources.AddDeferred("BgCard", BrushFactory.BuildSlateBrushCopy);
        resources.AddDeferred("StrokeSoft", BrushFactory.BuildNavyBrush);
        resources.AddDeferred("StrokeLight", BrushFactory.BuildSlateGrayBrush);
        resources.AddDeferred("TxtPrimary", BrushFactory.BuildWhiteBrush);
        resources.AddDeferred("TxtSecondary", BrushFactory.BuildLightGrayBrush);
        resources.AddDeferred("TxtMuted", BrushFactory.BuildMutedBrush);
        resources.AddDeferred("AccentBlue", BrushFactory.BuildBlueBrush);
        resources.AddDeferred("AccentBlueSoft", BrushFactory.BuildDeepBlueBrush);
    }

    /// <summary>
    /// Members carry explicit values 0 to 3, so casting an integer in that range yields the
    /// matching mode, and any other integer gives an unnamed value.
    /// </summary>
    private enum OmegaJrMode
    {
        Disconnected = 0,
        Transition = 1,
        Pcc = 2,
        Diagnostics = 3,
    }
}
