/*
 * Computes screen rectangles for the creator's top bar, optional header, bottom bar, optional side
 * panels and the central workspace. Build does all the arithmetic. The other factories only fix
 * some of its arguments, and the instance methods split the workspace into a main part and a
 * bottom strip.
 */
using System;
using Microsoft.Xna.Framework;

namespace Melreren.Creator.UI
{
    public readonly struct CreatorLayout
    {
        public Rectangle TopBar { get; }

        public Rectangle Header { get; }

        public Rectangle BottomBar { get; }

        public Rectangle LeftPanel { get; }

        public Rectangle RightPanel { get; }

        public Rectangle Workspace { get; }

        private CreatorLayout(Rectangle top, Rectangle header, Rectangle bottom,
                              Rectangle left, Rectangle right, Rectangle workspace)
        {
            TopBar = top;
            Header = header;
            BottomBar = bottom;
            LeftPanel = left;
            RightPanel = right;
            Workspace = workspace;
        }

        public static CreatorLayout Build(int width = 1920, int height = 1080,
                                          float leftFraction = 0.16f, float rightFraction = 0.19f,
                                          int topHeight = 48, int bottomHeight = 44,
                                          bool hasLeft = true, bool hasRight = true,
                                          int headerHeight = 0)
        {
            // Panel widths come from the screen width but are clamped. At 1920 the left panel is
            // 307 and the right one 364, clamped to 360. At 1280 the left panel is 204, raised to
            // 240. An absent panel counts as width 0.
            var leftW = hasLeft ? Math.Clamp((int)(width * leftFraction), 240, 320) : 0;
            var rightW = hasRight ? Math.Clamp((int)(width * rightFraction), 280, 360) : 0;

            // Panels and workspace start below both the top bar and the header, so a zero header
            // height puts them directly under the top bar.
            var topY2 = topHeight + headerHeight;

            var top = new Rectangle(0, 0, width, topHeight);
            var header = headerHeight > 0
                ? new Rectangle(0, topHeight, width, headerHeight)
                : Rectangle.Empty;
            var bottom = new Rectangle(0, height - bottomHeight, width, bottomHeight);

            // With defaults: 1080 - 48 - 0 - 44 = 988 tall.
            var panelH = height - topY2 - bottomHeight;
            var leftPanel = hasLeft
                ? new Rectangle(0, topY2, leftW, panelH)
                : Rectangle.Empty;
            var rightPanel = hasRight
                ? new Rectangle(width - rightW, topY2, rightW, panelH)
                : Rectangle.Empty;

            // The workspace fills whatever the side panels leave. At 1920 with both panels it
            // starts at x = 307 and is 1920 - 307 - 360 = 1253 wide. With both panels off it spans
            // the full width.
            var workspace = new Rectangle(
                leftW,
                topY2,
                width - leftW - rightW,
                panelH);

            return new CreatorLayout(top, header, bottom, leftPanel, rightPanel, workspace);
        }

        /// <summary>
        /// Zero fractions are ignored here, because hasLeft and hasRight are false and the widths
        /// become 0 before any clamping.
        /// </summary>
        public static CreatorLayout BuildFullWidth(int width = 1920, int height = 1080,
                                                   int topHeight = 48, int bottomHeight = 44)
        {
            return Build(width, height,
                leftFraction: 0f, rightFraction: 0f,
                topHeight: topHeight, bottomHeight: bottomHeight,
                hasLeft: false, hasRight: false, headerHeight: 0);
        }

        public static CreatorLayout BuildWithLeft(int width = 1920, int height = 1080,
                                                  float leftFraction = 0.16f,
                                                  int topHeight = 48, int bottomHeight = 44,
                                                  int headerHeight = 0)
        {
            return Build(width, height,
                leftFraction: leftFraction, rightFraction: 0f,
                topHeight: topHeight, bottomHeight: bottomHeight,
                hasLeft: true, hasRight: false, headerHeight: headerHeight);
        }

        /// <summary>
        /// Unlike the other factories, the bar heights are fixed at 48 and 44 rather than taken as
        /// parameters.
        /// </summary>
        public static CreatorLayout BuildEditor(int width = 1920, int height = 1080,
                                                float leftFraction = 0.16f, float rightFraction = 0.19f,
                                                int headerHeight = 0)
        {
            return Build(width, height,
                leftFraction: leftFraction, rightFraction: rightFraction,
                topHeight: 48, bottomHeight: 44,
                hasLeft: true, hasRight: true, headerHeight: headerHeight);
        }

        /// <summary>
        /// Together with BottomStrip this splits the workspace into two non-overlapping rectangles
        /// that cover it exactly, when given the same strip height.
        /// </summary>
        public Rectangle WorkspaceWithBottomStrip(int stripHeight)
        {
            return new Rectangle(
                Workspace.X, Workspace.Y,
                Workspace.Width, Workspace.Height - stripHeight);
        }

        public Rectangle BottomStrip(int stripHeight)
        {
            return new Rectangle(
                Workspace.X,
                Workspace.Bottom - stripHeight,
                Workspace.Width, stripHeight);
        }
    }
}
