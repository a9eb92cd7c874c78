/*
 * Static helpers that lay out a scrolling grid of fixed-size cards. BrowseArea insets the
 * workspace, and NewBtnRect places a button in the top band that the inset leaves free. Columns,
 * Cell and RequiredHeight turn a card count and index into rectangles and a total content height.
 */
using System;
using Microsoft.Xna.Framework;

namespace Melreren.Creator.UI
{
    public static class CreatorGrid
    {
        public const int DefaultCardWidth = 300;
        public const int DefaultCardHeight = 140;
        public const int DefaultGap = 16;

        public static Rectangle BrowseArea(Rectangle ws)
        {
            return new Rectangle(
                ws.X + 24,
                ws.Y + 76,
                ws.Width - 48,
                ws.Height - 76 - 24);
        }

        public static Rectangle NewBtnRect(Rectangle ws, int labelWidth)
        {
            var h = 40;
            // The button is at least 150 wide, otherwise the label plus 16 per side: a 200-wide
            // label gives 232.
            var w = Math.Max(150, labelWidth + 32);
            var x = ws.Right - 20 - w;
            var y = ws.Y + 8;
            return new Rectangle(x, y, w, h);
        }

        public static int Columns(int areaWidth, int cardWidth, int gap)
        {
            // Adding one gap to the area allows for the missing trailing gap. An area of 1200 with
            // 300-wide cards and 16 gaps gives 1216 / 316 = 3 columns, since four would need 1248.
            // The result is never below 1.
            return Math.Max(1, (areaWidth + gap) / (cardWidth + gap));
        }

        public static Rectangle Cell(int index, int cols, int cardWidth, int cardHeight,
                                     int gap, Rectangle area, int scrollOffset)
        {
            var col = index % cols;
            var row = index / cols;
            var x = area.X + col * (cardWidth + gap);
            // Index 4 with 3 columns lands at column 1, row 1, so it is 316 right and 156 down of
            // the area origin before scrolling.
            var y = area.Y + row * (cardHeight + gap) - scrollOffset;
            return new Rectangle(x, y, cardWidth, cardHeight);
        }

        public static int RequiredHeight(int count, int cols, int cardHeight, int gap)
        {
            if (count == 0) return 0;
            var rows = (int)Math.Ceiling((double)count / cols);
            // Seven cards in 3 columns make 3 rows: 3 * 156 - 16 = 452, because the last row has
            // no gap after it.
            return rows * (cardHeight + gap) - gap;
        }
    }
}
