using Avalonia.Controls;

namespace FD2TestUtility;
public partial class MainWindow : Window
{
    /// <summary>
    /// Each builder returns a new SolidColorBrush on every call, so no two callers ever share one
    /// brush instance.
    /// </summary>
    private static class BrushFactory
    {
        /// <summary>
        /// Color.FromUInt32 reads the value as packed ARGB, with alpha in the top byte.
        /// </summary>
        public static object BuildSlateBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4279179050u)
            };
        }

        public static object BuildCharcoalBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4279310375u)
            };
        }

        public static object BuildMidnightBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4279640375u)
            };
        }

        /// <summary>
        /// Uses the same value as BuildSlateBrush but builds a separate brush, so changing either
        /// colour leaves the other as it is.
        /// </summary>
        public static object BuildSlateBrushCopy(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4279179050u)
            };
        }

        public static object BuildNavyBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4280496199u)
            };
        }

        public static object BuildSlateGrayBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4281549141u)
            };
        }

        public static object BuildWhiteBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                // uint.MaxValue sets all four channels to 255, giving fully opaque white.
                Color = global::Avalonia.Media.Color.FromUInt32(uint.MaxValue)
            };
        }

        public static object BuildLightGrayBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4293257195u)
            };
        }

        public static object BuildBlueBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4280640491u)
            };
        }

        public static object BuildDeepBlueBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4280110808u)
            };
        }

        public static object BuildMutedBrush(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Media.SolidColorBrush
            {
                Color = global::Avalonia.Media.Color.FromUInt32(4287931320u)
            };
        }
    }

    /// <summary>
    /// Registers the builders under the keys that the other windows give the same colours.
    /// </summary>
    private void InitializeResources()
    {
        var resources = (ResourceDictionary)Resources;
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
    /// Explicit values keep each member's number fixed if members are reordered or added.
    /// Disconnected is 0, so it is the default for an unassigned field of this type.
    /// </summary>
    private enum OmegaJrMode
    {
        Disconnected = 0,
        Transition = 1,
        Pcc = 2,
        Diagnostics = 3,
    }
}
