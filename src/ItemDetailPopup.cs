/*
 * Builds a modal item detail overlay as a WPF Canvas: a half-transparent black shade the size of
 * the design area, with one scaled plate centred on it. The constructor looks the item up in
 * ItemDetailCatalog. If the item data points at a spell the catalog can resolve, it builds a book
 * plate from a cached, pixel-edited copy of the item plate art; otherwise it builds the item plate
 * with a stretched description area. Both plates are assembled from cropped skin bitmaps, chips,
 * label/value rows and fitted text, reading JSON through Str/Int/Bool/JoinList, which return "",
 * 0, false or nothing for missing or mistyped fields. Values can carry {red}…{/red} and
 * {c:#RRGGBB}…{/c} markup; AddRuns turns it into coloured Runs and Plain strips it for tooltips.
 * Clicking the shade or the close area, pressing Escape or using the search button calls Close,
 * which detaches the popup and raises Closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LineageStatusMonitor
{
    // Item detail card rebuilt from the skin's plates. Items use the item
    // plate with an extended description area; spell books use the book plate.
    internal sealed class ItemDetailPopup : Canvas
    {
        /// <summary>
        /// Raised by Close after the popup has been removed from its parent panel; nothing is
        /// raised when no handler is attached.
        /// </summary>
        public event Action Closed;

        /// <summary>
        /// Shared by every instance: filled on the first book popup by BookPlateImage, frozen, and
        /// reused afterwards without being rebuilt.
        /// </summary>
        private static BitmapSource bookPlateImage;

        /// <summary>
        /// Set once by the constructor. Its Name is the plate title, its Id is the catalog key, and
        /// the whole object is handed to the search callback.
        /// </summary>
        private readonly DropItem item;

        /// <summary>
        /// Colour constants are hex strings resolved through Skin.Brush. AttrText colours option
        /// chips in FitChips, Red is the {red} markup colour in AddRuns, and ChipText is the
        /// default chip colour.
        /// </summary>
        private const string AttrText = "#9EE37D";
        private const string Gold = "#F0DD70";
        private const string White = "#F2F3F3";
        private const string Red = "#E8473A";
        private const string NameColor = "#FAF0BA";
        private const string ChipText = "#ECDEAF";
        /// <summary>
        /// Pixels added below the item plate's description area. Plate passes it to
        /// ExtendDescriptionPlate, and InstallPlate subtracts it again when centring the item plate
        /// vertically.
        /// </summary>
        private const int DescriptionExtraHeight = 80;

        // Item plate adapted for spell books: the icon area is blended toward
        // the neutral region to its right and the two heading ornaments are
        // recoloured. The result is cached.
        private static BitmapSource BookPlateImage()
        {
            // Later calls return the frozen cached bitmap, so the pixel work below runs at most
            // once while the cache is set.
            if (bookPlateImage != null) return bookPlateImage;

            // Converting to Bgra32 guarantees 4 bytes per pixel in B, G, R, A order, which all the
            // index arithmetic (x * 4, k = 0..2 for colour) relies on.
            var format = new FormatConvertedBitmap(
                Skin.Image("popup_item.png"), PixelFormats.Bgra32, null, 0);
            int stride = format.PixelWidth * 4;
            byte[] pixels = new byte[stride * format.PixelHeight];
            format.CopyPixels(pixels, stride, 0);
            // The blend reads from this untouched snapshot, so the result for each pixel depends
            // only on the original art, not on pixels already rewritten.
            byte[] originalPixels = (byte[])pixels.Clone();
            // The rectangle x 54–301, y 120–359 is blended toward the pixel 510 px to its right on
            // the same row. Only channels 0–2 are written, so alpha is kept.
            for (int y = 120; y < 360; y++)
                for (int x = 54; x < 302; x++) {
                    int i = y * stride + x * 4;
                    int neutral = y * stride + (x + 510) * 4;
                    // The weight is the distance to the nearest side of the rectangle divided by
                    // 20, capped at 1: border pixels keep the plate, and the art is fully neutral
                    // 20 px in. Example: x = 64, y = 200 gives min(10, 237, 80, 159) = 10, so edge
                    // 0.5, an even mix.
                    double edge = Math.Min(1, Math.Min(
                        Math.Min(x - 54, 301 - x),
                        Math.Min(y - 120, 359 - y)) / 20.0);
                    for (int k = 0; k < 3; k++)
                        pixels[i + k] = (byte)Math.Round(
                            originalPixels[i + k] * (1 - edge)
                            + originalPixels[neutral + k] * edge);
                }
            // Only the two heading corner pieces are recoloured.
            foreach (var rect in new[] {
                new Int32Rect(314, 51, 52, 48),
                new Int32Rect(624, 51, 51, 48)}) {
                // Each corner rectangle is scanned pixel by pixel. Changes are made in place in
                // pixels, after the blend above has finished.
                for (int y = rect.Y; y < rect.Y + rect.Height; y++)
                    for (int x = rect.X; x < rect.X + rect.Width; x++) {
                        int i = y * stride + x * 4;
                        int b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                        // Only warm pixels change: red must exceed blue by more than 12, green
                        // must exceed blue by more than 7, and red must be above 35. All other
                        // pixels keep their colour.
                        if (r <= b + 12 || g <= b + 7 || r <= 35) continue;
                        // With the two rectangles listed, Y is 51, so the replacement colour comes
                        // from row 49 of the same column, just above the corner pieces and outside
                        // both rectangles.
                        int source = rect.Y == 140
                            ? y * stride + (x + 510) * 4
                            : 49 * stride + x * 4;
                        for (int k = 0; k < 3; k++) pixels[i + k] = pixels[source + k];
                    }
            }
            // Rebuilds a 96 DPI bitmap from the edited buffer. Freezing it makes the cached image
            // shareable and read-only for every later popup.
            BitmapSource adjusted = BitmapSource.Create(
                format.PixelWidth, format.PixelHeight, 96, 96,
                PixelFormats.Bgra32, null, pixels, stride);
            adjusted.Freeze();
            bookPlateImage = adjusted;
            return adjusted;
        }

        /// <summary>
        /// Lays out the spell book plate on a fixed 987-px-wide canvas in art coordinates. The top
        /// 375 rows are copied as they are. Below that come a body section whose height follows the
        /// four tallest row pairs and an explanation section whose height follows the description.
        /// The plate height is only known, and set, at the end.
        /// </summary>
        private Canvas BuildBookPlate(
            JsonElement book, JsonElement spell)
        {
            BitmapSource source = BookPlateImage();
            var plate = new Canvas {
                Width = 987, Background = Brushes.Transparent
            };
            BookSlice(plate, source, 0, 375, 0);
            CloseButton(plate, 905, 17, 67, 65);
            // Book plates do not go through Plate/HeadingSymbols, so the two heading crests are
            // placed here at the same centres HeadingSymbols uses for the narrow plate.
            foreach (double centre in new double[] { 340, 650 }) {
                var ornament = PanelTitle.Symbol(36);
                ornament.Tag = "ItemDetailHeadingSymbol";
                Canvas.SetLeft(ornament, centre - ornament.Width / 2);
                Canvas.SetTop(ornament, 75 - ornament.Height / 2);
                plate.Children.Add(ornament);
            }
            BookToggleIcon(plate, book, spell);

            // The title cell is 622 px wide when no search callback exists and 420 px when
            // ActionButtons places the search button to its right.
            BookCell(plate, this.item.Name, 302, 170,
                searchDrops == null ? 622 : 420, 104, 38, NameColor, true);
            ActionButtons(plate, 925, 140, 60);
            // With more than one class only the first is shown, followed by an ellipsis: ["A","B"]
            // becomes "A…". A single class shows as is, and none gives "", which the chip filter
            // then drops.
            var classes = JoinList(spell, "classNames").ToList();
            string classNames = classes.Count > 1
                ? classes[0] + "…"
                : string.Join("、", classes);
            // Empty chip texts are removed here, so Chips only receives the category, class and
            // grade values that are present.
            var chips = new[] {
                Str(book, "categoryName"), classNames,
                Str(spell, "classGrade")
            }.Where(x => x.Length > 0).ToList();
            Chips(plate, 302, 282, 51, chips, 500);

            // The learning location comes from the book item's own "spell" object, not from the
            // spell element taken from the catalog.
            string place = book.TryGetProperty("spell", out var detail)
                ? Str(detail, "location") : "";
            // When the spell's alignment name equals "中立", the location is replaced by the fixed
            // label "無限制", whatever location was read.
            if (Str(spell, "alginName") == "中立") place = "無限制";
            string attributes = string.Join("、", new[] {
                Str(spell, "alginName"), Str(spell, "elementalName")
            }.Where(x => x.Length > 0));
            // Four left/right row pairs. NoBreak turns each class name and learning entry into an
            // unbreakable unit, so wrapping only happens at the separators.
            var rows = new[] {
                new[] {
                    "職業",
                    string.Join(
                        "、",
                        JoinList(spell, "classNames").Select(NoBreak)) },
                new[] { "消耗", Cost(spell) },
                new[] { "持續時間", Str(spell, "duration") },
                new[] { "對象", Str(spell, "target") }
            };
            var righthandRows = new[] {
                new[] {
                    "學習等級",
                    string.Join(
                        " / ",
                        JoinList(spell, "learnings").Select(NoBreak)) },
                new[] { "階段", Str(spell, "classGrade") },
                new[] { "屬性", attributes.Length > 0 ? attributes : "無" },
                new[] { "學習地點", place.Length > 0 ? place : "—" }
            };
            double bodyHeight = 0;
            var rowHeights = new double[4];
            for (int i = 0; i < 4; i++) {
                // Each pair's height is the taller of its two values measured at 246 px wide, plus
                // 32 px padding, with 78 px as the minimum. Example: a value measuring 93 px gives
                // 125; a one-line value of about 40 px gives 72, raised to 78.
                rowHeights[i] = Math.Max(
                    78,
                    Math.Max(BookTextHeight(rows[i][1], 246, 24),
                        BookTextHeight(righthandRows[i][1], 246, 24)) + 32);
                bodyHeight += rowHeights[i];
            }
            // Header rows 375–445 are drawn at y 375, so the tiled body starts at y 445, where
            // rowY begins. The footer rows 715–754 (39 px) follow the body.
            BookSection(plate, source, 375, 445, 715, 754, 375, bodyHeight);
            double rowY = 445;
            for (int i = 0; i < 4; i++) {
                for (int column = 0; column < 2; column++) {
                    double x = column == 0 ? 67 : 497;
                    var row = column == 0 ? rows[i] : righthandRows[i];
                    var symbol = PanelTitle.Symbol(18);
                    Canvas.SetLeft(symbol, x + 4);
                    Canvas.SetTop(symbol,
                        rowY + (rowHeights[i] - symbol.Height) / 2);
                    plate.Children.Add(symbol);
                    BookCell(plate, row[0], x + 32, rowY + 16, 126,
                        rowHeights[i] - 32, 23, Gold);
                    BookCell(plate, row[1], x + 174, rowY + 16, 246,
                        rowHeights[i] - 32, 24, White);
                }
                // Horizontal separators go between pairs only; the last pair has none because the
                // section footer closes it.
                if (i < 3) BookLine(plate, 66, rowY + rowHeights[i],
                    920, rowY + rowHeights[i]);
                rowY += rowHeights[i];
            }
            BookLine(plate, 493, 445, 493, 445 + bodyHeight);

            // The explanation section starts right after the 39-px footer of the body section.
            double explanationTop = 445 + bodyHeight + 39;
            string detailText = Str(spell, "description");
            // The description area is at least 130 px tall; longer text adds its measured height
            // at 820 px wide plus 48 px padding.
            double detailBody = Math.Max(
                130, BookTextHeight(detailText, 820, 24) + 48);
            // Header rows 754–814 (60 px), then the tiled body, then rows 867–903 (36 px). The
            // text cell starts 84 px below the section top, which is 24 px into the body.
            BookSection(plate, source, 754, 814, 867, 903,
                explanationTop, detailBody);
            BookCell(plate, detailText, 84, explanationTop + 84, 820,
                detailBody - 48, 24, White);

            // The height adds the explanation header (60), body, footer (36) and a 20-px margin.
            // The frame overlay below needs this value, so it must be set first.
            plate.Height = explanationTop + 60 + detailBody + 36 + 20;
            UnifiedTheme.OverlayFrame(plate, 0, 0, 987,
                (int)Math.Ceiling(plate.Height), null, true);
            // Marking clicks on the plate handled stops them bubbling past the plate to the popup
            // and its ancestors.
            plate.MouseLeftButtonDown += (_, e) => e.Handled = true;
            RenderOptions.SetBitmapScalingMode(plate, BitmapScalingMode.HighQuality);
            return plate;
        }

        /// <summary>
        /// Draws the book icon through FramedIcon, then finds that Image by its tag. It loads the
        /// spell icon into a canvas that is never shown, only to take its Source. If either icon
        /// file is missing, Icon adds no Image, the method returns, and no toggle is created.
        /// </summary>
        private void BookToggleIcon(
            Canvas canvas, JsonElement book, JsonElement spell)
        {
            FramedIcon(canvas, Str(book, "icon"), 175, 255.5, 136.94,
                "popup_item.png", new Int32Rect(78, 145, 199, 191), "Item",
                QuestLine(book));
            // FramedIcon tags the icon "ItemDetailIcon:Item". Taking the last match picks the
            // image just added, even if earlier children carry the same tag.
            var itemImage = canvas.Children.OfType<Image>().LastOrDefault(
                item => Equals(item.Tag, "ItemDetailIcon:Item"));
            if (itemImage == null) return;

            var spellHolder = new Canvas();
            // The holder is only a way to reuse Icon's file lookup, loading and error handling.
            // Its children are never attached to the plate.
            Icon(spellHolder, Str(spell, "icon"), 0, 0, 136.94, 136.94, "Spell", null);
            var spellImage = spellHolder.Children.OfType<Image>().FirstOrDefault();
            if (spellImage == null) return;

            // Both sources are captured once. Toggling only swaps which of them the existing Image
            // shows, so nothing is reloaded from disk.
            var bookSource = itemImage.Source;
            var spellSource = spellImage.Source;
            bool showingSpell = false;
            // The button size 148.94 equals the framed icon's outer size (136.94 + 12). Its
            // position 100.53, 181.03 is the icon centre 175, 255.5 minus half of it, so the
            // button exactly covers the frame.
            var toggle = new Button {
                Width = 148.94,
                Height = 148.94,
                MinHeight = 0,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = "BookIconToggle",
                Template = BookIconToggleTemplate,
                FocusVisualStyle = null
            };
            // The arrow glyph ignores hit tests, so clicks on it reach the button. It is added
            // before the transparent button, so it stays visible beneath it.
            var ornamentArrow = MakeText("⇄", 18, Gold, true);
            ornamentArrow.IsHitTestVisible = false;
            Canvas.SetLeft(ornamentArrow, 223.47);
            Canvas.SetTop(ornamentArrow, 300.97);
            canvas.Children.Add(ornamentArrow);

            // Keeps the image source, its tag, the tooltip and the automation name in step. The
            // automation name describes the switch the next click will perform, the opposite of
            // what is shown now.
            Action refresh = () => {
                itemImage.Source = showingSpell ? spellSource : bookSource;
                itemImage.Tag = showingSpell
                    ? "ItemDetailIcon:Spell" : "ItemDetailIcon:Item";
                string quest = QuestLine(book);
                toggle.ToolTip = (showingSpell
                        ? "法術：" + Str(spell, "name")
                        : "道具：" + this.item.Name)
                    + "\n點一下切換道具／法術圖示"
                    + (quest.Length > 0 ? "\n" + quest : "");
                AutomationProperties.SetName(toggle, showingSpell
                    ? "切換為道具圖示" : "切換為法術圖示");
            };
            // Marking the click handled keeps it from bubbling to the plate and overlay handlers.
            toggle.Click += (_, e) => {
                showingSpell = !showingSpell;
                refresh();
                e.Handled = true;
            };
            Canvas.SetLeft(toggle, 100.53);
            Canvas.SetTop(toggle, 181.03);
            canvas.Children.Add(toggle);
            // Running it once here sets the tooltip and accessible name before the first click.
            refresh();
        }

        /// <summary>
        /// Copies rows y to y + height across the full 987-px width at 1:1 to targetY. The crop
        /// requires the source to be at least 987 px wide and to contain those rows; CroppedBitmap
        /// throws otherwise.
        /// </summary>
        private static void BookSlice(
            Canvas canvas, BitmapSource source, int y, int height,
            double targetY)
        {
            var image = new Image {
                Source = new CroppedBitmap(source, new Int32Rect(0, y, 987, height)),
                Width = 987, Height = height, Stretch = Stretch.Fill
            };
            image.IsHitTestVisible = false;
            Canvas.SetTop(image, targetY);
            canvas.Children.Add(image);
        }

        /// <summary>
        /// Draws a stretchable section: art rows [top, start) at target, a 12-px repeating tile for
        /// bodyHeight, then art rows [end, bottom) directly below. The total drawn height is (start
        /// − top) + bodyHeight + (bottom − end).
        /// </summary>
        private static void BookSection(
            Canvas canvas, BitmapSource source, int top, int start, int end,
            int bottom, double target, double bodyHeight)
        {
            BookSlice(canvas, source, top, start - top, target);
            // The tile takes its 52-px left and right borders from row start + 12 and its 883-px
            // middle from rows 820–831 for every section; 52 + 883 + 52 = 987.
            var tile = new DrawingGroup();
            tile.Children.Add(new ImageDrawing(
                new CroppedBitmap(source, new Int32Rect(0, start + 12, 52, 12)),
                new Rect(0, 0, 52, 12)));
            tile.Children.Add(new ImageDrawing(
                new CroppedBitmap(source, new Int32Rect(52, 820, 883, 12)),
                new Rect(52, 0, 883, 12)));
            tile.Children.Add(new ImageDrawing(
                new CroppedBitmap(source, new Int32Rect(935, start + 12, 52, 12)),
                new Rect(935, 0, 52, 12)));
            tile.Freeze();
            var brush = new DrawingBrush(tile) {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 987, 12),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 987, 12),
                TileMode = TileMode.Tile
            };
            // The brush repeats every 12 px, so a bodyHeight that is not a multiple of 12 ends
            // with a partial tile.
            var body = new Rectangle {
                Width = 987, Height = bodyHeight, Fill = brush
            };
            Canvas.SetTop(body, target + start - top);
            canvas.Children.Add(body);
            BookSlice(canvas, source, end, bottom - end,
                target + start - top + bodyHeight);
        }

        /// <summary>
        /// Measurement in BookTextHeight and drawing in BookCell both use this label setup, so the
        /// same 1.3× fixed line height drives row heights and rendering.
        /// </summary>
        private static TextBlock BookLabel(
            string text, double width, int glyph, string color, bool bold)
        {
            var label = MakeText(text, glyph, color, bold);
            label.Width = width;
            label.TextWrapping = TextWrapping.Wrap;
            label.LineHeight = label.FontSize * 1.3;
            label.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            return label;
        }

        /// <summary>
        /// Colour and weight do not affect the result; only text, width and glyph size do. An empty
        /// string still measures one line.
        /// </summary>
        private static double BookTextHeight(
            string text, double width, int glyph)
        {
            var label = BookLabel(text, width, glyph, White, false);
            label.Measure(new Size(width, double.PositiveInfinity));
            return label.DesiredSize.Height;
        }

        private static void BookCell(
            Canvas canvas, string text, double x, double y, double width,
            double height, int glyph, string color, bool bold = false)
        {
            // Empty or whitespace-only text adds nothing, so the cell has no tooltip and no hit
            // area.
            if (string.IsNullOrWhiteSpace(text)) return;
            var label = BookLabel(text, width, glyph, color, bold);
            // This FormattedText copies the label's typeface, size, line height, width and
            // centring so that BuildGeometry yields the ink box the label will actually draw.
            var formatted = new FormattedText(
                text ?? "", System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(
                    label.FontFamily, label.FontStyle, label.FontWeight,
                    label.FontStretch),
                label.FontSize, label.Foreground, 1) {
                MaxTextWidth = width,
                LineHeight = label.LineHeight,
                TextAlignment = TextAlignment.Center
            };
            var bounds = formatted.BuildGeometry(new Point()).Bounds;

            // Centre the text's ink box vertically inside the cell.
            var cell = new Canvas {
                Width = width, Height = height, Tag = "BookCenteredCell", ToolTip = text
            };
            Canvas.SetLeft(label, 0);
            // The offset puts the ink box in the middle of the cell. Example: height 46, ink Top 8
            // and Height 22 gives (46 − 22) / 2 − 8 = 4, so the ink spans 12–34. The cell does not
            // clip, so taller text overflows it.
            Canvas.SetTop(label, (height - bounds.Height) / 2 - bounds.Top);
            cell.Children.Add(label);
            Canvas.SetLeft(cell, x);
            Canvas.SetTop(cell, y);
            canvas.Children.Add(cell);
        }

        private static void BookLine(
            Canvas canvas, double x1, double y1, double x2, double y2)
        {
            canvas.Children.Add(new Line {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = Skin.Brush("#484135"),
                StrokeThickness = 1.3,
                Opacity = 0.7
            });
        }

        /// <summary>
        /// Picks a colour for an attribute option from its name, using the first rule that matches,
        /// so the order matters. Any value starting with "-" gets the negative colour before names
        /// are checked: "STR","+2" gives #E66A4E, but "STR","-1" gives #B04040. "魔法防禦" hits the MR
        /// rule before the generic 防禦 rule, and "傷害減少" hits the reduction rule before generic 傷害.
        /// </summary>
        public static string AttrColor(string name, string value)
        {
            // Null names or values become "", which fall through to the default colour unless the
            // value starts with "-".
            var n = (name ?? "").Trim();
            var v = (value ?? "").Trim();
            if (v.StartsWith("-")) return "#B04040";

            var key = n.ToUpperInvariant();
            if (key == "STR" || n.Contains("力量")) return "#E66A4E";
            if (key == "DEX" || n.Contains("敏捷")) return "#A7C957";
            if (key == "CON" || n.Contains("體質")) return "#D9A441";
            if (key == "INT" || n.Contains("智力")) return "#5CA9E6";
            if (key == "WIS" || n.Contains("精神")) return "#58C7C7";
            if (key == "CHA" || n.Contains("魅力")) return "#B77AD9";
            if (key == "SP" || n.Contains("魔法攻擊") || n.Contains("魔攻") || n.StartsWith("發動")) return "#8C7CF0";
            if (n.Contains("MR") || n.Contains("抗性") || n.Contains("魔法防禦")) return "#4FC9A3";
            if (n.Contains("魔力") || key.StartsWith("MP")) return "#4F8EE8";
            if (n.Contains("體力") || n.Contains("恢復量") || key.StartsWith("HP")) return "#F08A4B";
            if (n.Contains("命中") || n.Contains("迴避") || n.Contains("閃避")) return "#B9D46A";
            if (n.Contains("傷害減少") || n.Contains("減傷") || n.Contains("防禦") || key == "AC") return "#E0B04A";
            if (n.Contains("傷害") || n.Contains("攻擊")) return "#E0524A";
            return "#E8D7A6";
        }

        /// <summary>
        /// When null, ActionButtons adds no search button and BuildBookPlate widens the title cell.
        /// </summary>
        private readonly Action<DropItem> searchDrops;

        /// <summary>
        /// Sets the popup to the design size and adds the shade as child 0; InstallPlate relies on
        /// the plate being child 1. The shade is black at alpha 170 of 255.
        /// </summary>
        public ItemDetailPopup(DropItem item, double designW, double designH, Action<DropItem> searchDrops)
        {
            this.item = item;
            this.searchDrops = searchDrops;
            Width = designW;
            Height = designH;
            var shade = new Rectangle { Width = designW, Height = designH,
                Fill = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)) };
            // Only clicks that land on the shade close the popup; the plate's own handlers mark
            // their clicks handled.
            shade.MouseLeftButtonDown += (_, e) => Close();
            Children.Add(shade);
            // The book plate is chosen only when the item data has a spell.id and TrySpell
            // resolves it. An unresolved spell reference falls back to the item plate.
            bool hasData = ItemDetailCatalog.TryItem(item.Id, out var itemData);
            bool isSpell = false;
            JsonElement spell = default;
            if (hasData && itemData.TryGetProperty("spell", out var spellRef)
                && spellRef.TryGetProperty("id", out var idElement))
                isSpell = ItemDetailCatalog.TrySpell(
                    idElement.GetInt32(), out spell);
            // default(JsonElement) has ValueKind Undefined, which Str/Int/Bool treat as a missing
            // object, so BuildItem can run without catalog data.
            var plate = isSpell
                ? BuildSpell(itemData, spell)
                : BuildItem(hasData ? itemData : default, hasData);
            // The book flag selects the 0.6 scale cap and plain centring in InstallPlate.
            InstallPlate(plate, isSpell);
            Focusable = true;
            // Focus is taken once loaded so KeyDown receives Escape; this needs Focusable set
            // first.
            Loaded += (_, _) => Focus();
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }

        // Scaled to fit the overlay with a fixed upper cap, centred horizontally.
        private void InstallPlate(
            Canvas plate, bool isBook = false)
        {
            // Scale fits the plate inside the overlay with 24 px of vertical and 40 px of
            // horizontal margin, then caps it at 0.6 (book) or 0.62 (item). Example: 1920×1080
            // with a 987×1000 plate gives min(1.056, 1.905), capped to 0.62; 800×600 with a
            // 1000-px plate gives 0.576. RenderTransform scales from the top-left corner, so Left
            // uses the scaled width.
            double sizeScale = Math.Min((Height - 24) / plate.Height, (Width - 40) / plate.Width);
            sizeScale = Math.Min(sizeScale, isBook ? 0.6 : 0.62);
            plate.RenderTransform = new ScaleTransform(sizeScale, sizeScale);
            Canvas.SetLeft(plate, (Width - plate.Width * sizeScale) / 2);
            // The item plate is centred as if it had no description extension, so the extra area
            // hangs below centre. The Min keeps its bottom at least 12 px above the overlay edge.
            // Example: height 1080, plate 1000, scale 0.62 gives min(254.8, 448) = 254.8.
            double boxHeight = plate.Height
                - (isBook ? 0 : DescriptionExtraHeight);
            Canvas.SetTop(plate, isBook
                ? (Height - plate.Height * sizeScale) / 2
                : Math.Min((Height - boxHeight * sizeScale) / 2,
                    Height - 12 - plate.Height * sizeScale));
            // Index 1 is the previous plate, if any; removing it replaces the plate while keeping
            // the shade at index 0.
            if (Children.Count > 1) Children.RemoveAt(1);
            Children.Add(plate);
        }

        /// <summary>
        /// Removal only happens when the parent is a Panel, but Closed is raised either way.
        /// </summary>
        private void Close()
        {
            if (Parent is Panel panel) panel.Children.Remove(this);
            if (Closed != null) Closed();
        }

        // 取得方式 line from the quest note catalogue; "" when unknown.
        private static string QuestLine(JsonElement data)
        {
            // Requires an object with an int "id". A missing id, or a QuestNote returning "",
            // gives "".
            string text = data.ValueKind == JsonValueKind.Object && data.TryGetProperty(
                "id", out var id) && id.TryGetInt32(out int itemId)
                ? ItemDetailCatalog.QuestNote(itemId)
                : "";
            if (text.Length <= 0) return "";
            return "取得方式：" + text;
        }

        /// <summary>
        /// Builds the item plate. Without catalog data it shows no icon file, the bare name, a
        /// single category row and a fallback description. The original icon frame in the art is
        /// first covered with a patch blended from the neutral area at x 600, y 140, then a new
        /// frame and icon are drawn on top.
        /// </summary>
        private Canvas BuildItem(JsonElement d, bool hasData)
        {
            var plate = Plate("popup_item.png", DescriptionExtraHeight);
            CloseButton(plate, 905, 17, 67, 65);
            CoverIconFrame(plate, "popup_item.png", new Int32Rect(74, 140, 208, 200), 600, 140);
            FramedIcon(plate, hasData ? Str(d, "icon") : "", 175, 239.5, 136.94,
                "popup_item.png", new Int32Rect(78, 145, 199, 191),
                "Item", null);

            // The enchant prefix appears only when enchantLevel is above 0: level 7 and name "X"
            // give "+7 X".
            Text(plate, (hasData && Int(d, "enchantLevel") > 0
                    ? "+" + Int(d, "enchantLevel") + " " : "") + this.item.Name,
                306, 162, 44, NameColor, true, 420, 60);
            string cat = hasData ? Str(d, "categoryName") : this.item.Category;

            ActionButtons(plate, 925, 154, 60);

            // Chips start at x 302 with a 628-px budget; FitChips drops low-priority chips to fit.
            FitChips(plate, 302, 282, 51, ItemChips(d, hasData, cat), 628);

            // Without data, only a category row exists, with "—" when the category is empty.
            var rows = hasData ? ItemRows(d, cat)
                : new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("種類",
                        string.IsNullOrEmpty(cat) ? "—" : cat)
                };

            double[] ys = { 445, 497, 553, 610, 665 };
            // Measures the widest non-empty key in one column's row range, skipping padding rows
            // whose key is "".
            Func<int, int, double> widest = (from, to) =>
            {
                double w = 0;
                for (int i = from; i < to && i < rows.Count; i++)
                    if (rows[i].Key.Length > 0) w = Math.Max(w,
                        Skin.MeasureText(rows[i].Key, 22, false).Width);
                return w;
            };
            double kw1 = widest(0, 5), kw2 = widest(5, 10);
            // Values start 24 px after the widest key, so all values in a column line up. Example:
            // a widest left key of 88 px puts values at 216, leaving 455 − 216 = 239 px.
            double kx1 = 104, vx1 = kx1 + kw1 + 24;
            double leftLimit = 455, kx2 = 512, vx2 = kx2 + kw2 + 24;
            double rightLimit = 925;
            // Rows 0–4 go to the left column and 5–9 to the right, sharing the same five y
            // positions; bullets sit 37 px left of their key.
            for (int i = 0; i < rows.Count && i < 10; i++)
            {
                if (rows[i].Key.Length == 0) continue;
                bool second = i >= 5;
                int row = i % 5;
                double y = ys[row];
                Bullet(plate, second ? kx2 - 37 : kx1 - 37, y + 13);
                Text(plate, rows[i].Key, second ? kx2 : kx1, y + 14, 22, Gold, false,
                    (second ? kw2 : kw1) + 4, 30);
                // The value may wrap into a 48-px zone starting 2 px below the row, taller than
                // the 30-px single-line cell.
                RichValue(plate, rows[i].Value, second ? vx2 : vx1, y + 14, 22,
                    second ? rightLimit - vx2 : leftLimit - vx1, 30,
                    y + 2, 48);
            }
            // The quest line is added to the description on its own line, or stands alone when
            // there is no description.
            string text = hasData ? Str(d, "description") : "";
            string quest = hasData ? QuestLine(d) : "";
            if (quest.Length > 0)
                text = text.Length > 0 ? text + "\n" + quest : quest;
            // The glyph offset added here cancels the one Text subtracts, so the fitted cell
            // starts at y 814. Overflowing text is wrap-fitted into the 820×150 zone at the same
            // top.
            Text(plate, text.Length > 0 ? text
                : "官網未提供道具說明。", 84, 814 + Skin.GlyphTopOffset(23, false), 23, White, false, 820, 150, true, 814, 150);
            return plate;
        }

        /// <summary>
        /// Each tuple is (text, isOption, dropRank). FitChips removes higher ranks first and never
        /// removes rank 0: damageable (5), range (4), enchant (3), trade and set (2), then options
        /// (1).
        /// </summary>
        private static List<Tuple<string, bool, int>> ItemChips(
            JsonElement d, bool hasData, string cat)
        {
            var chips = new List<Tuple<string, bool, int>>();
            // The category chip is the only one that exists without catalog data.
            if (!string.IsNullOrEmpty(cat)) chips.Add(Tuple.Create(cat, false, 0));
            if (!hasData) return chips;
            // An item counts as a weapon when it has "sdam" and as armour when it has "ac"; it can
            // be both.
            bool isWeapon = d.TryGetProperty("sdam", out _);
            bool isArmor = d.TryGetProperty("ac", out _);
            if (isWeapon || isArmor) {
                chips.Add(Tuple.Create(Int(d, "enchantLevelMax") > 0
                    ? "可強化" : "無法強化", false, 3));
                if (Bool(d, "damageable"))
                    chips.Add(Tuple.Create("可損傷", false, 5));
            }
            if (isWeapon)
                chips.Add(Tuple.Create(
                    cat == "弓" ? "遠距離武器" : "近距離武器", false, 4));
            if (!Bool(d, "tradable")) chips.Add(Tuple.Create("不可交易", false, 2));
            if (d.TryGetProperty("set", out _))
                chips.Add(Tuple.Create("套裝", false, 2));
            if ((isWeapon || isArmor)
                && d.TryGetProperty("options", out var options)
                && options.ValueKind == JsonValueKind.Array) {
                // Each option becomes "name origin~max", coloured by AttrColor, with two-handed
                // flags skipped and empty results removed. Example: name "STR", origin "+1", no
                // max gives "{c:#E66A4E}STR +1{/c}".
                var entries = options.EnumerateArray()
                    .Where(option => !ItemRules.IsTwoHandedOption(option))
                    .Select(option => {
                        string name = Str(option, "name");
                        string origin = Str(option, "origin");
                        string max = Str(option, "originMax");
                        string text = (name + " " + origin + (max.Length > 0 ? "~" + max : ""))
                            .Trim();
                        if (text.Length <= 0) return "";
                        return "{c:" + AttrColor(name, origin) + "}" + text + "{/c}";
                    })
                    .Where(text => text.Length > 0).ToList();
                // More than two options collapse into one joined chip.
                if (entries.Count > 2)
                    entries = new List<string> {
                        string.Join("、", entries)
                    };
                foreach (string text in entries)
                    chips.Add(Tuple.Create(text, true, 1));
            }
            return chips;
        }

        // Chips are placed left to right. While the row is wider than the
        // limit, the chip with the highest drop rank is removed first; rank 0
        // (the category) always stays.
        private void FitChips(Canvas canvas, double x, double top, double height,
            List<Tuple<string, bool, int>> specs, double maxWidth)
        {
            // Each chip is built first so its measured width can be used; option chips use glyph
            // 21 and AttrText, the others glyph 22 and ChipText.
            var items = specs.Select(s => Tuple.Create(s, Chip(s.Item1, height,
                s.Item2 ? 21 : 22, s.Item2 ? AttrText : ChipText))).ToList();
            Func<double> total = () => items.Sum(p => p.Item2.Width)
                + 22 * Math.Max(0, items.Count - 1);
            // The total is the chip widths plus 22-px gaps. Example: widths 120, 150, 400 with
            // ranks 0, 3, 1 total 714 > 628; dropping rank 3 leaves 542, which fits.
            while (total() > maxWidth && items.Count > 1) {
                // Among chips with the same rank, the one earliest in the list is removed first.
                // The loop stops when only rank-0 chips or a single chip remain.
                var drop = items.Where(p => p.Item1.Item3 > 0)
                    .OrderByDescending(p => p.Item1.Item3).FirstOrDefault();
                if (drop == null) break;  // nothing droppable
                items.Remove(drop);
            }
            foreach (var item in items) {
                // Placement stops at the first chip that would pass x 302 + maxWidth + 40. The
                // limit is measured from 302, not from the x argument, with 40 px of slack.
                if (x + item.Item2.Width > 302 + maxWidth + 40) break;
                Canvas.SetLeft(item.Item2, x);
                Canvas.SetTop(item.Item2, top);
                canvas.Children.Add(item.Item2);
                x += item.Item2.Width + 22;
            }
        }

        // Ten rows in two columns: rows 0–4 on the left (padded to 5), 5–9 on
        // the right. Overflow moves between the columns keeping the order.
        private static List<KeyValuePair<string, string>> ItemRows(JsonElement d, string cat)
        {
            // Rows are collected per column and only added when the value is not blank, so absent
            // fields leave no gap.
            var left = new List<KeyValuePair<string, string>>();
            var right = new List<KeyValuePair<string, string>>();
            Action<List<KeyValuePair<string, string>>, string, string> add = (list, k, v) => {
                if (!string.IsNullOrWhiteSpace(v))
                    list.Add(new KeyValuePair<string, string>(k, v));
            };
            bool isWeapon = d.TryGetProperty("sdam", out var sdamElement);
            bool isArmor = d.TryGetProperty("ac", out var acElement);
            add(left, "種類", string.IsNullOrEmpty(cat) ? "—" : cat);
            add(left, "別名", Str(d, "name2"));
            if (isWeapon) {
                // An "ldam" property is required whenever "sdam" exists; GetProperty throws
                // otherwise.
                add(left, "攻擊(小/大)", Dmg(sdamElement) + " / " + Dmg(d.GetProperty("ldam")));
                add(left, "單手/雙手", ItemRules.IsTwoHanded(d) ? "雙手" : "單手");
            }
            if (isArmor)
                add(left, "防禦力", Dmg(acElement));
            if (Int(d, "equipLevel") > 0)
                add(left, "等級限制", Int(d, "equipLevel") + " 等級以上");
            // Weight is shown as its raw JSON text for numbers; a JSON string is shown as its
            // value.
            add(left, "重量", d.TryGetProperty("weight", out var weight) ? weight.ToString() : "");
            add(left, "材質", Str(d, "material"));
            add(right, "職業", Join(d, "classNames", "、"));
            if (isWeapon || isArmor) {
                add(right, "強化", Str(d, "enchantDescription"));
                add(right, "損傷與否", Bool(d, "damageable") ? "損傷" : "不損傷");
            }
            // Weapons and armour list their options coloured under one key; other items list them
            // plain under a different key.
            add(right, isWeapon || isArmor ? "選項" : "效果",
                isWeapon || isArmor ? OptionsText(d, true) : Options(d));
            add(right, "取得", Source(d));
            var rows = new List<KeyValuePair<string, string>>();
            // More than five left rows: the extras move, in order, to the front of the right
            // column.
            while (left.Count > 5) {
                right.Insert(0, left[left.Count - 1]);
                left.RemoveAt(left.Count - 1);
            }
            // A short left column borrows from the front of the right column while the right has
            // more than five entries. Example: left 4, right 7 moves one entry, giving 5 and 6.
            while (right.Count > 5 && left.Count < 5) {
                left.Add(right[0]);
                right.RemoveAt(0);
            }
            rows.AddRange(left);
            while (rows.Count < 5) rows.Add(new KeyValuePair<string, string>("", ""));
            // The left column is padded to exactly five so right rows start at index 5. Right
            // entries past five are not shown.
            rows.AddRange(right.Take(5));
            return rows;
        }

        // Base value followed by the enchant bonus in red, e.g. 5(+2).
        private static string Dmg(JsonElement v)
        {
            // A missing or empty extra prints "(+0)"; a leading "+" in extra is removed so it is
            // not doubled. Str returns "" for a non-object, so the base can be empty.
            string origin = Str(v, "origin");
            string extra = Str(v, "extra");
            return origin + "{red}(+" + (extra.Length > 0
                ? extra.TrimStart('+') : "0") + "){/red}";
        }

        /// <summary>
        /// The uncoloured option list, used as the value of the effect row for items that are
        /// neither weapons nor armour.
        /// </summary>
        private static string Options(JsonElement d)
        {
            return OptionsText(d, false);
        }

        /// <summary>
        /// Returns "" when there is no options array. The entries are joined with "、", and
        /// two-handed flags and empty texts are left out.
        /// </summary>
        private static string OptionsText(JsonElement d, bool colored)
        {
            if (!d.TryGetProperty("options", out var options)
                || options.ValueKind != JsonValueKind.Array) return "";
            return string.Join("、", options.EnumerateArray()
                .Where(option => !ItemRules.IsTwoHandedOption(option))
                .Select(option => {
                    string name = Str(option, "name"), origin = Str(option, "origin"),
                        max = Str(option, "originMax");
                    string text = (name + " " + origin + (max.Length > 0
                        ? "~" + max : "")).Trim();
                    return colored && text.Length > 0
                        ? "{c:" + AttrColor(name, origin) + "}" + text + "{/c}" : text;
                })
                .Where(x => x.Length > 0));
        }

        // Set name, with a generic label when the set has none.
        private static string SetText(JsonElement set)
        {
            string name = Str(set, "name");
            return name.Length > 0 ? name : "套裝道具";
        }

        // Where the item is obtained, from the item's source flags.
        private static string Source(JsonElement d)
        {
            // Each flag adds one label, in the fixed order monster, craft, shop. Shop needs a
            // non-empty "npcs" array. No flags give "", and the row is then omitted.
            if (!d.TryGetProperty("source", out var s)) return "";
            var parts = new List<string>();
            if (Bool(s, "monster")) parts.Add("怪物掉落");
            if (Bool(s, "craft")) parts.Add("製作");
            if (s.TryGetProperty("npcs", out var npcs)
                && npcs.ValueKind == JsonValueKind.Array && npcs.GetArrayLength() > 0)
                parts.Add("商店");
            return string.Join("、", parts);
        }

        /// <summary>
        /// Spell items always use the book layout.
        /// </summary>
        private Canvas BuildSpell(JsonElement book, JsonElement spell)
        {
            return BuildBookPlate(book, spell);
        }
        /// <summary>
        /// Spaces become no-break spaces and U+2060 word joiners go between every character, so
        /// line breaking never splits the text. Example: "AB C" becomes A, joiner, B, joiner,
        /// no-break space, joiner, C.
        /// </summary>
        private static string NoBreak(string text)
        {
            return string.Join(
                "\u2060", (text ?? "").Replace(' ', '\u00A0').Select(ch => ch.ToString()));
        }

        /// <summary>
        /// Lists MP, then HP, then the item with its count, skipping zeros. Example: mp 10,
        /// itemName "X", itemCount 2 gives "MP 10、X ×2". No consumables, or nothing to list, gives
        /// "—".
        /// </summary>
        private static string Cost(JsonElement s)
        {
            if (!s.TryGetProperty("consumables", out var c)) return "—";
            var pieces = new List<string>();
            if (Int(c, "mp") > 0) pieces.Add("MP " + Int(c, "mp"));
            if (Int(c, "hp") > 0) pieces.Add("HP " + Int(c, "hp"));
            if (Str(c, "itemName").Length > 0)
                pieces.Add(Str(c, "itemName") + (Int(c, "itemCount") > 0
                    ? " ×" + Int(c, "itemCount") : ""));
            return pieces.Count > 0 ? string.Join("、", pieces) : "—";
        }

        /// <summary>
        /// The canvas size is the art's pixel size plus extraHeight. The frame overlay covers the
        /// extended height, and heading symbols are drawn on top.
        /// </summary>
        private Canvas Plate(string file, int extraHeight = 0)
        {
            var src = Skin.Image(file);
            var plate = new Canvas { Width = src.PixelWidth,
                Height = src.PixelHeight + extraHeight, Background = Brushes.Transparent };
            // With no extension the art is drawn whole; otherwise ExtendDescriptionPlate draws it
            // in slices around a tiled strip.
            if (extraHeight == 0) {
                var img = new Image { Source = src, Width = src.PixelWidth,
                    Height = src.PixelHeight, Stretch = Stretch.Fill };
                // Remove the source art's old visible corners before its
                // rounded alpha mask, leaving no square inner/outer outline.
                OuterFrameTheme.RemoveBakedBorder(
                    img, src.PixelWidth, src.PixelHeight, 0);
                plate.Children.Add(img);
            } else
                ExtendDescriptionPlate(plate, src, extraHeight);

            UnifiedTheme.OverlayFrame(plate, 0, 0,
                src.PixelWidth, src.PixelHeight + extraHeight, null, true);
            HeadingSymbols(plate, file);
            plate.MouseLeftButtonDown += (_, e) => e.Handled = true;
            RenderOptions.SetBitmapScalingMode(plate, BitmapScalingMode.HighQuality);
            return plate;
        }

        // Transparent hit area over the book icon with a focus / hover ring.
        private static readonly ControlTemplate BookIconToggleTemplate =
            (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
                "  <Border Background='Transparent'>" +
                "   <Border x:Name='FocusRing' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
                "     BorderThickness='2' BorderBrush='Transparent'/>" +
                "  </Border>" +
                "  <ControlTemplate.Triggers>" +
                "   <Trigger Property='IsKeyboardFocused' Value='True'>" +
                "    <Setter TargetName='FocusRing' Property='BorderBrush' Value='#F0DD70'/>" +
                "   </Trigger>" +
                "   <Trigger Property='IsMouseOver' Value='True'>" +
                "    <Setter TargetName='FocusRing' Property='BorderBrush' Value='#AA9D8648'/>" +
                "   </Trigger>" +
                "  </ControlTemplate.Triggers>" +
                "</ControlTemplate>");

        /// <summary>
        /// Group 1 holds the red text; groups 2 and 3 hold the colour and its text. The lazy match
        /// pairs each open tag with the nearest closing tag, so tags cannot nest.
        /// </summary>
        private static readonly Regex Markup = new Regex(@"\{red\}(.*?)\{/red\}|\{c:(#[0-9A-Fa-f]{6})\}(.*?)\{/c\}");

        /// <summary>
        /// Each entry is {destX, y, width, height, srcX}: a strip cropped at srcX is drawn at destX
        /// on the same row. Its opacity mask fades the outer 8% on each side. The wide layout is
        /// used only for "popup_spell.png".
        /// </summary>
        private static void HeadingSymbols(Canvas canvas, string file)
        {
            bool wide = file == "popup_spell.png";
            foreach (var sourceRect in wide
                ? new[] { new[] { 316, 124, 118, 52, 190 }, new[] { 688, 124, 130, 52, 825 } }
                : new[] { new[] { 314, 51, 52, 48, 260 }, new[] { 624, 51, 51, 48, 680 } }) {
                var mask = new LinearGradientBrush();
                mask.StartPoint = new Point(0, 0); mask.EndPoint = new Point(1, 0);
                mask.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
                mask.GradientStops.Add(new GradientStop(Colors.Black, 0.08));
                mask.GradientStops.Add(new GradientStop(Colors.Black, 0.92));
                mask.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
                var image = new Image {
                    Source = new CroppedBitmap(Skin.Image(file), new Int32Rect(
                        sourceRect[4], sourceRect[1], sourceRect[2], sourceRect[3])),
                    Width = sourceRect[2], Height = sourceRect[3], Stretch = Stretch.None,
                    OpacityMask = mask
                };
                image.IsHitTestVisible = false;
                Canvas.SetLeft(image, sourceRect[0]);
                Canvas.SetTop(image, sourceRect[1]);
                canvas.Children.Add(image);
            }

            // Shared title crest centred on each central visible line.
            foreach (double centre in wide ? new[] { 401.0, 720.0 } : new[] { 340.0, 650.0 })
            {
                // Crests are centred on fixed x positions, at y 150 for the wide art and 75
                // otherwise.
                var ornament = PanelTitle.Symbol(36);
                ornament.Tag = "ItemDetailHeadingSymbol";
                Canvas.SetLeft(ornament, centre - ornament.Width / 2);
                Canvas.SetTop(ornament,
                    (wide ? 150 : 75) - ornament.Height / 2);
                canvas.Children.Add(ornament);
            }
        }

        // Stretches the description area by extraHeight: the art above row
        // 838 and below it is kept as cropped slices, and the gap between them
        // is filled by tiling one 8px row of the plate.
        private static void ExtendDescriptionPlate(
            Canvas canvas, BitmapSource image, int extraHeight)
        {
            // Everything is drawn from one frozen DrawingImage, so the three slices and the tile
            // row share the same edited art.
            int width = image.PixelWidth, height = image.PixelHeight;
            var whole = new Rect(0, 0, width, height);
            var overlay = new DrawingGroup();
            // The transparent full-size rectangle fixes the drawing's bounds to the whole image,
            // so offsets in slices and tiles stay in art coordinates.
            overlay.Children.Add(new GeometryDrawing(
                Brushes.Transparent, null, new RectangleGeometry(whole)));
            // The art is clipped so the area of the geometry from BakedBorderMask is cut away,
            // removing the baked-in border before the frame overlay is drawn.
            var rounded = new DrawingGroup {
                ClipGeometry = new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    new RectangleGeometry(whole),
                    OuterFrameTheme.BakedBorderMask(width, height, 0))
            };
            rounded.Children.Add(new ImageDrawing(image, whole));

            // Cover the interior at rows 838–864 with plain parchment taken
            // from rows 822–830.
            var innerCrop = new CroppedBitmap(image,
                new Int32Rect(60, 822, width - 120, 8));
            var innerCap = new ImageBrush(innerCrop) {
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(60, 838, width - 120, 8),
                TileMode = TileMode.Tile,
                Stretch = Stretch.Fill
            };
            rounded.Children.Add(new GeometryDrawing(
                innerCap, null,
                new RectangleGeometry(new Rect(60, 838, width - 120, 26))));
            overlay.Children.Add(rounded);
            overlay.Freeze();
            var overlayImage = new DrawingImage(overlay);
            overlayImage.Freeze();

            // Draws art rows [from, from + count) so that row "from" lands at canvas y "to".
            // Example: add(838, height − 838, 918) sets Top to 80 and clips to the bottom part.
            Action<int, int, int> add = (from, count, to) => {
                var slice = new Image {
                    Source = overlayImage, Width = width, Height = height,
                    Stretch = Stretch.None
                };
                slice.Clip = new RectangleGeometry(
                    new Rect(0, from, width, count));
                slice.IsHitTestVisible = false;
                Canvas.SetTop(slice, to - from);
                canvas.Children.Add(slice);
            };
            add(0, 838, 0);

            // One tile row: the left and right 60px borders from row 838 and
            // the interior from row 822.
            var tileParts = new DrawingGroup();
            // Each part is {x, width, sourceRow}: the borders come from row 838 and the interior
            // from row 822, all drawn 8 px tall.
            foreach (var part in new[] {
                new[] { 0, 60, 838 },
                new[] { 60, image.PixelWidth - 120, 822 },
                new[] { image.PixelWidth - 60, 60, 838 }
            }) {
                var clipped = new DrawingGroup {
                    ClipGeometry = new RectangleGeometry(new Rect(
                        part[0], 0, part[1], 8))
                };
                // Offsetting the whole image by −sourceRow brings that row to y 0 inside the 8-px
                // clip.
                clipped.Children.Add(new ImageDrawing(
                    overlayImage, new Rect(0, -part[2], width, height)));
                tileParts.Children.Add(clipped);
            }
            tileParts.Freeze();
            var fullRepeatingArt = new DrawingBrush(tileParts) {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, width, 8),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, width, 8),
                TileMode = TileMode.Tile,
                Stretch = Stretch.Fill
            };
            fullRepeatingArt.Freeze();
            // The tiled strip fills the added height starting at row 838.
            var tile = new Rectangle { Width = width, Height = extraHeight,
                Fill = fullRepeatingArt, IsHitTestVisible = false,
                Tag = "ItemDescriptionExtension"
            };
            Canvas.SetTop(tile, 838);
            canvas.Children.Add(tile);
            // The bottom part, including the cover at 838–864, moves down by extraHeight, so the
            // tiled strip fills the gap exactly.
            add(838, height - 838, 838 + extraHeight);
        }

        /// <summary>
        /// A transparent hit area over the close mark in the art. It shows a faint tint on hover
        /// and closes on mouse-up.
        /// </summary>
        private void CloseButton(Canvas c, double x, double y, double w, double h)
        {
            var b = new Border { Width = w, Height = h, Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "關閉（Esc）" };
            b.MouseEnter += (_, _) => b.Background = new SolidColorBrush(Color.FromArgb(50, 255, 220, 150));
            b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
            b.MouseLeftButtonUp += (_, _) => Close();
            Canvas.SetLeft(b, x);
            Canvas.SetTop(b, y);
            c.Children.Add(b);
        }

        // Right-aligned "查掉落怪物" button; omitted without a search callback.
        private void ActionButtons(Canvas canvas, double right, double top,
            double height)
        {
            // The button first closes this popup, then calls the callback with the item.
            if (searchDrops == null) return;
            var search = ChipButton("查掉落怪物", height,
                () => { Close(); searchDrops(this.item); });
            double left = right - search.Width;
            Canvas.SetLeft(search, left);
            Canvas.SetTop(search, top);
            canvas.Children.Add(search);
        }

        private static Canvas ChipButton(string text, double height,
            Action click)
        {
            // Width is max(174, 20 per character + 40): a 5-character label gives 140, so 174.
            var holder = new Canvas
            {
                Width = Math.Max(174, text.Length * 20 + 40),
                Height = height
            };
            var button = new Button
            {
                Content = text,
                Width = holder.Width,
                Height = height,
                MinHeight = 0,
                Padding = new Thickness(8, 0, 8, 0),
                FontSize = 22,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Tag = "ItemFindDrops"
            };
            button.Click += (_, e) => click();
            holder.Children.Add(button);
            // Z-index 20 keeps the button above later plate children.
            Panel.SetZIndex(holder, 20);
            return holder;
        }

        private static void Flash(Canvas c, string msg, double right, double top)
        {
            var t = MakeText(msg, 20, "#9FE39F", false);
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(t, right - t.DesiredSize.Width);
            Canvas.SetTop(t, top);
            c.Children.Add(t);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            timer.Tick += (_, _) => { timer.Stop(); c.Children.Remove(t); };
            timer.Start();
        }

        private void Chips(Canvas c, double x, double top, double height,
            List<string> chips, double maxWidth)
        {
            // Stops at the first chip that would pass x + maxWidth; smaller chips after it are not
            // tried.
            double left = x;
            foreach (var text in chips)
            {
                if (string.IsNullOrWhiteSpace(text)) continue;
                var chip = Chip(text, height, 22);
                if (x + chip.Width > left + maxWidth) break;
                Canvas.SetLeft(chip, x);
                Canvas.SetTop(chip, top);
                c.Children.Add(chip);
                x += chip.Width + 22;
            }
        }

        private static Canvas Chip(string text, double height, int glyph)
        {
            return Chip(text, height, glyph, ChipText);
        }

        /// <summary>
        /// The chip is a three-part image: 16-px end caps from the source art and a middle
        /// stretched to the text. Its width is at least 52 px, and otherwise text width + 50.
        /// </summary>
        private static Canvas Chip(
            string text, double height, int glyph, string color)
        {
            var src = Skin.Image("popup_chip.png");
            int edge = 16, w = src.PixelWidth, h = src.PixelHeight;
            // Three-part chip stretched around the measured text.
            var t = MakeText("", glyph, color, false);
            AddRuns(t, text);
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = Math.Max(edge * 2 + 20, t.DesiredSize.Width + 50);
            var chip = new Canvas { Width = width, Height = height };
            Action<int, int, double, double> part = (sx, swid, dx, dw) => {
                var img = new Image { Source = new CroppedBitmap(src, new Int32Rect(sx, 0, swid, h)),
                    Width = dw, Height = height, Stretch = Stretch.Fill };
                Canvas.SetLeft(img, dx);
                chip.Children.Add(img);
            };
            part(0, edge, 0, edge);
            part(edge, w - edge * 2, edge, width - edge * 2);
            part(w - edge, edge, width - edge, edge);
            Canvas.SetLeft(t, (width - t.DesiredSize.Width) / 2);
            Canvas.SetTop(t, (height - t.DesiredSize.Height) / 2);
            chip.Children.Add(t);
            return chip;
        }

        /// <summary>
        /// Draws the 25-px diamond bullet used in front of each item row key.
        /// </summary>
        private static void Bullet(Canvas c, double x, double y)
        {
            var img = new Image { Source = Skin.Image("popup_diamond.png"), Width = 25, Height = 25 };
            Canvas.SetLeft(img, x);
            Canvas.SetTop(img, y);
            c.Children.Add(img);
        }

        private static void CoverIconFrame(
            Canvas canvas, string file, Int32Rect area,
            int sourceX, int sourceY)
        {
            // Works on a Bgra32 copy of the whole art; only the new patch is added to the canvas,
            // and the art itself is unchanged.
            var bitmap = new FormatConvertedBitmap(
                Skin.Image(file), PixelFormats.Bgra32, null, 0);
            int stride = bitmap.PixelWidth * 4;
            byte[] pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            // The patch extends 24 px beyond the area on every side. Both the area and the neutral
            // region, with those margins, must lie inside the bitmap or the indexing fails.
            // Example: area (74, 140, 208, 200) gives a 256×248 patch at (50, 116), sampled from
            // (576, 116).
            int patchWidth = area.Width + 48, patchHeight = area.Height + 48;
            byte[] patch = new byte[patchWidth * patchHeight * 4];
            // Blend from the plate at the patch edge toward the neutral
            // source region over 24px, covering the original icon frame.
            for (int y = 0; y < patchHeight; y++)
                for (int x = 0; x < patchWidth; x++) {
                    // The weight grows from 0 at the patch border to 1 at 24 px in: x = 6 in a
                    // wide patch gives 0.25, so 75% plate and 25% neutral art. The result is
                    // opaque.
                    double edge = Math.Min(1, Math.Max(0, Math.Min(
                        Math.Min(x, patchWidth - 1 - x),
                        Math.Min(y, patchHeight - 1 - y)) / 24.0));
                    int target = (area.Y - 24 + y) * stride + (area.X - 24 + x) * 4;
                    int neutral = (sourceY - 24 + y) * stride + (sourceX - 24 + x) * 4;
                    int o = (y * patchWidth + x) * 4;
                    for (int c = 0; c < 3; c++)
                        patch[o + c] = (byte)Math.Round(
                            pixels[target + c] * (1 - edge)
                            + pixels[neutral + c] * edge);
                    patch[o + 3] = 255;
                }
            var cover = BitmapSource.Create(patchWidth, patchHeight, 96, 96,
                PixelFormats.Bgra32, null, patch, patchWidth * 4);
            cover.Freeze();
            var image = new Image { Source = cover, Width = patchWidth,
                Height = patchHeight, Stretch = Stretch.None, IsHitTestVisible = false };
            Canvas.SetLeft(image, area.X - 24);
            Canvas.SetTop(image, area.Y - 24);
            canvas.Children.Add(image);
        }

        private static void FramedIcon(Canvas canvas, string rel, double centreX,
            double centreY, double size, string file, Int32Rect frame,
            string kind, string tip = null)
        {
            // The frame crop is stretched to a square 12 px larger than the icon and centred on
            // the same point.
            double outer = size + 12;
            var plate = new Image { Source = new CroppedBitmap(Skin.Image(file), frame),
                Width = outer, Height = outer, Stretch = Stretch.Fill,
                IsHitTestVisible = false, Tag = "ItemDetailIconFrame:" + kind
            };
            Canvas.SetLeft(plate, centreX - outer / 2);
            Canvas.SetTop(plate, centreY - outer / 2);
            canvas.Children.Add(plate);
            Icon(canvas, rel, centreX - size / 2, centreY - size / 2, size, size,
                kind, tip);
        }

        private static void Icon(Canvas c, string rel, double x, double y,
            double w, double h, string kind, string tip)
        {
            // A dark socket is always drawn, so a missing or unreadable icon still leaves a filled
            // square.
            var children = c.Children;
            var socket = new Rectangle { Width = w, Height = h,
                Fill = new SolidColorBrush(Color.FromRgb(14, 13, 12)) };
            children.Add(Positioned(socket, x, y));
            // An empty path, or a file missing under ItemDetailCatalog.Folder, returns with only
            // the socket drawn.
            if (string.IsNullOrEmpty(rel)) return;
            string path = System.IO.Path.Combine(ItemDetailCatalog.Folder,
                rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
            if (!File.Exists(path)) return;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the file fully at EndInit, so the file is not held open. Load
                // errors are swallowed by the catch, leaving only the socket.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                bitmap.Freeze();
                // The image is a centred square of the smaller side, scaled uniformly within it.
                double size = Math.Min(w, h);
                var image = new Image { Source = bitmap, Width = size, Height = size,
                    Stretch = Stretch.Uniform, Tag = "ItemDetailIcon:" + kind,
                    ToolTip = string.IsNullOrEmpty(tip) ? null : tip };
                RenderOptions.SetBitmapScalingMode(
                    image, BitmapScalingMode.HighQuality);
                children.Add(Positioned(image, x + (w - size) / 2, y + (h - size) / 2));
            }
            catch { }
        }

        private static UIElement Positioned(UIElement e, double x, double y)
        {
            Canvas.SetLeft(e, x);
            Canvas.SetTop(e, y);
            return e;
        }

        private static TextBlock MakeText(string text, int glyph, string color, bool bold)
        {
            // The font size comes from Skin.FontSizeForGlyph for the requested glyph size and
            // weight, not from the glyph number itself.
            return new TextBlock
            {
                Text = text ?? "",
                Foreground = Skin.Brush(color),
                FontFamily = new FontFamily("Microsoft JhengHei UI"),
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontSize = Skin.FontSizeForGlyph(glyph, bold),
                TextAlignment = TextAlignment.Center,
            };
        }

        private static void Text(Canvas c, string text, double x, double top,
            int glyph, string color, bool bold, double maxW, double maxH,
            bool wrap = false, double wrapTop = double.NaN,
            double wrapH = 0)
        {
            // Null or empty text adds nothing. The top position is shifted by the skin's glyph
            // offset so that "top" marks where the glyphs start.
            if (string.IsNullOrEmpty(text)) return;
            TextBlock t;
            double y = top - Skin.GlyphTopOffset(glyph, bold);
            t = MakeText(text, glyph, color, bold);
            // Without wrapping, the single line goes into an AddFitted cell, which only shrinks.
            if (!wrap) { AddFitted(c, t, x, y, maxW, maxH, text); return; }
            t.TextWrapping = TextWrapping.Wrap;
            t.Width = maxW;
            t.LineHeight = t.FontSize * 1.3;
            t.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            t.Measure(new Size(maxW, double.PositiveInfinity));
            // Wrapped text that fits maxH (with 0.5 px of tolerance) stays in the normal cell.
            // Otherwise it is wrap-fitted into the wrap zone, which defaults to the same cell when
            // no wrapTop is given.
            if (t.DesiredSize.Height <= maxH + 0.5)
                AddFitted(c, t, x, y, maxW, maxH, text);
            else {
                if (double.IsNaN(wrapTop)) {
                    wrapTop = y;
                    wrapH = maxH;
                }
                AddFitted(c, WrapFit(t, maxW, wrapH), x, wrapTop, maxW,
                    wrapH, text);
            }
        }

        private static TextBlock WrapFit(
            TextBlock t, double maxW, double maxH)
        {
            t.TextWrapping = TextWrapping.Wrap;
            t.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            // Keep the full wrapped text with a tighter line height and
            // shrink only enough for its fixed zone.
            t.LineHeight = t.FontSize * 1.1;
            // The scale drops in steps of 0.01, and the text width grows by 1/scale so the Viewbox
            // shrinking by scale brings it back to maxW. Example: maxW 820 at scale 0.8 lays out
            // at 1025 px. The loop ends above 0.3; if nothing fits, the Viewbox shrinks the last
            // layout further.
            for (double scale = 1; scale > 0.3; scale -= 0.01) {
                t.Width = maxW / scale;
                t.Measure(new Size(t.Width, double.PositiveInfinity));
                if (t.DesiredSize.Height * scale <= maxH + 0.5) break;
            }
            return t;
        }

        private static void AddRuns(TextBlock t, string value)
        {
            int index = 0;
            // Plain text between tags becomes uncoloured Runs. Each tag becomes one Run in red or
            // its own colour, and its markers are dropped.
            foreach (Match m in Markup.Matches(value ?? "")) {
                if (m.Index > index)
                    t.Inlines.Add(new Run(value.Substring(index, m.Index - index)));
                // Group 1 only succeeds for the {red} alternative; anything else is a {c:} match,
                // whose colour and text come from groups 2 and 3.
                if (m.Groups[1].Success && m.Value.StartsWith("{red}"))
                    t.Inlines.Add(new Run(m.Groups[1].Value) { Foreground = Skin.Brush(Red) });
                else t.Inlines.Add(new Run(m.Groups[3].Value)
                    { Foreground = Skin.Brush(m.Groups[2].Value) });
                index = m.Index + m.Length;
            }
            if (index < value.Length) t.Inlines.Add(new Run(value.Substring(index)));
        }

        private static string Plain(string value)
        {
            // Removes markers but keeps their inner text, for tooltips; unmatched markers are also
            // removed.
            return Regex.Replace(value ?? "", @"\{red\}|\{/red\}|\{c:#[0-9A-Fa-f]{6}\}|\{/c\}", "");
        }

        // A value too wide for its cell is wrapped into the taller zone,
        // keeping short parts (10 characters or fewer) unbroken.
        private static void RichValue(Canvas c, string value, double x, double top,
            int glyph, double maxW, double maxH, double wrapTop = double.NaN,
            double wrapH = 0)
        {
            // A value fits on one line when its width, after the Viewbox shrinks it to maxH, is at
            // most maxW; it also stays on one line when no wrap zone is given. Example: 300 px
            // wide and 30 tall in a 30×239 cell needs wrapping.
            if (string.IsNullOrEmpty(value)) return;
            var t = MakeText("", glyph, White, false);
            AddRuns(t, value);
            double y = top - Skin.GlyphTopOffset(glyph, false);
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (t.DesiredSize.Width * Math.Min(1, maxH /
                t.DesiredSize.Height) <= maxW + 0.5 || double.IsNaN(wrapTop))
                AddFitted(c, t, x, y, maxW, maxH, Plain(value));
            else {
                // For coloured values, only coloured segments of 10 characters or fewer become
                // unbreakable; red segments are left as they are. Plain values are split on "、"
                // and short parts protected the same way.
                string wrapped = value.Contains("{c:")
                    ? Markup.Replace(value, m => m.Groups[2].Success
                        && m.Groups[3].Length <= 10
                        ? "{c:" + m.Groups[2].Value + "}"
                            + NoBreak(m.Groups[3].Value) + "{/c}" : m.Value)
                    : string.Join("、", value.Split('、')
                        .Select(p => p.Length <= 10 ? NoBreak(p) : p));
                t = MakeText("", glyph, White, false);
                AddRuns(t, wrapped);
                // The wrap zone is 8 px wider and starts 4 px further left than the single-line
                // cell.
                AddFitted(c, WrapFit(t, maxW + 8, wrapH),
                    x - 4, wrapTop, maxW + 8, wrapH, Plain(value));
            }
        }

        private static void AddFitted(Canvas c, TextBlock t, double x, double y,
            double maxW, double maxH, string tip)
        {
            // The Viewbox only shrinks, keeping the aspect ratio, and centres the text in a fixed
            // maxW×maxH border. The tooltip carries the full text.
            var viewbox = new Viewbox { Child = t, MaxWidth = maxW, MaxHeight = maxH,
                Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
            var border = new Border { Child = viewbox, Width = maxW, Height = maxH,
                ToolTip = tip, Tag = "ItemDetailCell" };
            Canvas.SetLeft(border, x);
            Canvas.SetTop(border, y);
            c.Children.Add(border);
        }

        private static string Str(JsonElement e, string name)
        {
            // Returns strings as they are and numbers as their raw JSON text; anything else,
            // including null, gives "".
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return "";
            return v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
                : v.ValueKind == JsonValueKind.Number ? v.ToString() : "";
        }

        private static int Int(JsonElement e, string name)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0;
            // Only JSON numbers that fit an int are read; 3.5, the string "5", or a missing field
            // give 0.
            return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0;
        }

        private static bool Bool(JsonElement e, string name)
        {
            // Only a literal JSON true counts; "true" as a string, 1, or a missing field give
            // false.
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.True;
        }

        private static IEnumerable<string> JoinList(JsonElement e, string name)
        {
            // Returns an empty sequence for a non-object or a non-array. Non-string entries are
            // skipped, and the result is materialised as an array.
            if (e.ValueKind != JsonValueKind.Object
                || !e.TryGetProperty(name, out var v)
                || v.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();
            return v.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()).ToArray();
        }

        private static string Join(JsonElement e, string name, string sep)
        {
            // Joins the string entries with the separator; no entries give "", which the row
            // builder then leaves out.
            return string.Join(sep, JoinList(e, name));
        }
    }
}
