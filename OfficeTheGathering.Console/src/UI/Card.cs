using System.Drawing;
using Terminal.Gui.Text;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace OfficeTheGathering.Console.UI;

/// <summary>Bordered card: title at the top, divider below the title, content in the middle, divider above the actions,
/// action row at the bottom. The dividers are single labels per card whose full-width line is rebuilt from the
/// frame's BorderStyle ('═' for a double border, '─' otherwise), so they match the border around them.</summary>
internal static class Card
{
    /// <summary>Card with an empty content area below the title.</summary>
    public static FrameView Create(string title, int titleHeight, out View body, out Action refreshDividers)
    {
        var frame = CreateFrame();
        var titleLabel = AddTitle(frame, title, titleHeight);

        // X = 1 with Fill(1) insets the divider one column on each side. This matches the
        // Viewport.Width - 2 glyphs written into it.
        var divider = new Label { X = 1, Y = Pos.Bottom(titleLabel), Width = Dim.Fill(1) };
        frame.Add(divider);

        body = new View { X = 0, Y = Pos.Bottom(divider), Width = Dim.Fill(), Height = Dim.Fill() };
        frame.Add(body);

        // Dividers are rebuilt only on viewport changes. Callers must invoke refreshDividers after
        // changing BorderStyle alone.
        frame.ViewportChanged += (_, _) => SetDividerText(divider, frame);
        refreshDividers = () => SetDividerText(divider, frame);
        return frame;
    }

    /// <summary>Card with a fixed-height action row at the bottom.</summary>
    public static FrameView Create(string title, int titleHeight, out View body, out View actions, out Action refreshDividers)
    {
        var frame = CreateFrame();
        var titleLabel = AddTitle(frame, title, titleHeight);

        var topDivider = new Label { X = 1, Y = Pos.Bottom(titleLabel), Width = Dim.Fill(1) };
        frame.Add(topDivider);

        // Fill(2) leaves exactly two rows below the body: the bottom divider and the one-row
        // action bar.
        body = new View { X = 0, Y = Pos.Bottom(topDivider), Width = Dim.Fill(), Height = Dim.Fill(2) };
        frame.Add(body);

        var bottomDivider = new Label { X = 1, Y = Pos.Bottom(body), Width = Dim.Fill(1) };
        frame.Add(bottomDivider);

        actions = new View { X = 0, Y = Pos.Bottom(bottomDivider), Width = Dim.Fill(), Height = 1 };
        frame.Add(actions);

        frame.ViewportChanged += (_, _) => { SetDividerText(topDivider, frame); SetDividerText(bottomDivider, frame); };
        refreshDividers = () => { SetDividerText(topDivider, frame); SetDividerText(bottomDivider, frame); };
        return frame;
    }

    /// <summary>Fill-width card frame that is a tab stop.</summary>
    private static FrameView CreateFrame() =>
        new() { Width = Dim.Fill(), TabStop = TabBehavior.TabStop };

    /// <summary>Word-wrapped title label spanning the card inset by one column on each side.</summary>
    private static Label AddTitle(FrameView frame, string title, int titleHeight)
    {
        // X = 1 with Width Fill() - 1 gives the title the same one-column inset as the dividers.
        var label = new Label
        {
            X = 1,
            Y = 0,
            Width = Dim.Fill() - 1,
            Height = titleHeight,
            Text = title,
        };
        label.TextFormatter.WordWrap = true;
        frame.Add(label);
        return label;
    }

    private static void SetDividerText(Label divider, FrameView frame)
    {
        var glyph = frame.BorderStyle == Terminal.Gui.Drawing.LineStyle.Double ? '═' : '─';
        // Max(0, …) keeps the count non-negative on viewports under 2 columns. For example, width
        // 30 gives 28 glyphs.
        divider.Text = new string(glyph, Math.Max(0, frame.Viewport.Width - 2));
    }

    /// <summary>Number of lines <paramref name="title"/> occupies when word-wrapped to <paramref name="width"/>
    /// columns, at least one.</summary>
    public static int MeasureTitleHeight(string title, int width)
    {
        var formatter = new TextFormatter { Text = title ?? string.Empty, WordWrap = true };
        // The width is clamped to 1 and the height is unbounded, so wrapping never truncates. A
        // null or empty title still reports one line.
        return Math.Max(1, formatter.FormatAndGetSize(new Size(Math.Max(1, width), int.MaxValue)).Height);
    }

    /// <summary>Turns <paramref name="container"/> into a vertically scrolling content area of
    /// <paramref name="itemCount"/> rows of <paramref name="rowHeight"/> lines each, with an automatic
    /// scrollbar. Content width tracks the viewport.</summary>
    public static void EnableVerticalScroll(View container, int rowHeight, int itemCount)
    {
        container.VerticalScrollBar.VisibilityMode = Terminal.Gui.Views.ScrollBarVisibilityMode.Auto;
        // Zero items still reserve one row. For example, 5 items of 3 lines give a content height
        // of 15.
        var contentHeight = Math.Max(1, itemCount) * rowHeight;
        // Content width follows the viewport, so only vertical scrolling occurs. The size is
        // recomputed only when the viewport changes.
        container.ViewportChanged += (_, _) =>
            container.SetContentSize(new Size(container.Viewport.Width, contentHeight));
    }

    /// <summary>Turns <paramref name="container"/> into a responsive grid: <paramref name="cards"/> are
    /// absolutely positioned so as many fit per row as the viewport width allows, and the container's content
    /// height is set so the whole grid scrolls vertically. The grid reflows on every viewport change.</summary>
    public static void ArrangeGrid(View container, IReadOnlyList<View> cards, int cardWidth, int cardHeight, int spacing = 1)
    {
        container.VerticalScrollBar.VisibilityMode = Terminal.Gui.Views.ScrollBarVisibilityMode.Auto;
        container.ViewportChanged += (_, _) =>
        {
            // Adding spacing to the width allows for no gap after the last card. For example,
            // width 62, card 20 and spacing 1 give 63 / 21 = 3 per row. At least one per row is
            // kept even when a card is wider than the view.
            var perRow = Math.Max(1, (container.Viewport.Width + spacing) / (cardWidth + spacing));
            for (var i = 0; i < cards.Count; i++)
            {
                var column = i % perRow;
                var row = i / perRow;
                cards[i].X = column * (cardWidth + spacing);
                // Rows are stacked at exactly cardHeight with no vertical spacing.
                cards[i].Y = row * cardHeight;
            }
            // An empty grid still reserves one row of content height.
            var rows = cards.Count == 0 ? 1 : (int)Math.Ceiling(cards.Count / (double)perRow);
            container.SetContentSize(new Size(container.Viewport.Width, rows * cardHeight));
        };
    }
}
