/*
 * Turns address sets into printable A4 PDFs: label sheets with one address per grid cell and,
 * optionally, running sheets that list postal-code chunks. Label text is built as a small markup
 * string (<font6>, **, newline markers), split into styled tokens by ParseStyledText, wrapped into
 * measured runs by WrapRunsToLines and drawn line by line into each cell until its padded area is
 * full. The three fonts chosen in the constructor are shared by every measuring and drawing step,
 * and the first cell of each label PDF holds the placeholder text. Running sheets come from
 * GroupAddresses or GroupAddressesInternational and are drawn two per page.
 */
using System.Text;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace PriviLin
{
    /// <summary>
    /// An instance fixes its settings and label fonts at construction. Grid size, margins, padding
    /// and font sizes come from _settings, while the ZKZ text, the image padding and all
    /// running-sheet values are read from the global Settings._instance.pdfExport at call time, so
    /// the two sources can hold different values.
    /// </summary>
    public class PdfBuilder
    {
        /// <summary>
        /// Grid, margin, padding, font-size and running-sheet switch values for this builder; never
        /// replaced after construction.
        /// </summary>
        private readonly PdfExportSettings _settings;
        /// <summary>
        /// Font for text between ** markers. All three label fonts share one family and are
        /// assigned only inside the constructor's try block, so they remain null if that block
        /// throws before reaching them.
        /// </summary>
        private readonly PdfSharp.Drawing.XFont _boldFont;
        /// <summary>
        /// Font for unstyled text; also the fallback height for an empty line and part of the
        /// vertical offset of the Pressepost image.
        /// </summary>
        private readonly PdfSharp.Drawing.XFont _regularFont;
        /// <summary>
        /// Font for text inside &lt;font6&gt; markers, sized by smallFontSize instead of fontSize.
        /// </summary>
        private readonly PdfSharp.Drawing.XFont _smallFont;

        /// <summary>
        /// Registers the process-wide font resolver, then takes a family name from the first *.ttf
        /// file under Global._instance.font_path, keeping Arial when the folder is missing, holds
        /// no .ttf file or cannot be read. Which file counts as first depends on the directory
        /// enumeration order. Example: a first file named Family-Bold.ttf gives the family Family.
        /// Errors are logged rather than rethrown.
        /// </summary>
        public PdfBuilder(PdfExportSettings? settings = null)
        {
            try
            {
                // Runs before the XFont constructors below, so the resolver is in place when the
                // fonts are created.
                EnsureFontResolverRegistered();
                // A null argument gives default settings.
                _settings = settings ?? new PdfExportSettings();
            // Try to resolve font family; fall back to Arial if unavailable
                string fontFamilyName = "Arial";
                try
                {
                    // An IO error while probing the folder is caught by the inner handler, which
                    // leaves the family at Arial.
                    if (System.IO.Directory.Exists(Global._instance.font_path))
                    {
                        var first = System.IO.Directory.EnumerateFiles(Global._instance.font_path, "*.ttf").FirstOrDefault();
                        if (!string.IsNullOrEmpty(first))
                        {
                            // StripStyleSuffix returns null only from its own catch, and ?? then
                            // keeps Arial.
                            fontFamilyName = StripStyleSuffix(System.IO.Path.GetFileNameWithoutExtension(first)) ?? fontFamilyName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Error while searching for fonts: " + ex.Message, Logger.LogType.Error);
                    fontFamilyName = "Arial";
                }

                // Bold and regular share fontSize; the small font uses smallFontSize and renders
                // <font6> text.
                _boldFont = new XFont(fontFamilyName, _settings.fontSize, XFontStyleEx.Bold);
                _regularFont = new XFont(fontFamilyName, _settings.fontSize, XFontStyleEx.Regular);
                _smallFont = new XFont(fontFamilyName, _settings.smallFontSize, XFontStyleEx.Regular);
            }
            catch (Exception ex)
            {
                Logger.Log("Error while font resolving: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Sets the PDFsharp-wide resolver only when none is registered yet, so the font_path seen
        /// by the first builder stays in effect for the whole process and later instances never
        /// replace it, even if font_path changes.
        /// </summary>
        private static void EnsureFontResolverRegistered()
        {
            try
            {
                if (GlobalFontSettings.FontResolver != null)
                {
                    return;
                }

                GlobalFontSettings.FontResolver = new StableFontResolver(Global._instance.font_path);
            }
            catch (Exception ex)
            {
                Logger.Log("Error while ensuring font resolver register state: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Cuts a font file name at the first '-', or at the first '_' when there is no '-', so
        /// "Family-Bold" and "Family_Italic" both give "Family". A separator at position 0 leaves
        /// the name whole ("-x" stays "-x"), as does a name with neither; null or empty input is
        /// returned as is.
        /// </summary>
        private static string? StripStyleSuffix(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return name;
                int idx = name.IndexOf('-');
                if (idx < 0) idx = name.IndexOf('_');
                if (idx > 0) return name.Substring(0, idx);
                return name;
            }
            catch (Exception ex)
            {
                Logger.Log("Error while stripping style suffix: " + ex.Message, Logger.LogType.Error);
            }

            return null;
        }

        /// <summary>
        /// Builds the label PDFs for one address set: German addresses go to outputPath, all others
        /// to a file with -international before the extension, and each is written only when it has
        /// at least one label; then optional running sheets follow. A missing set or one with no
        /// persons raises ArgumentException, which this method's own catch logs, so callers get no
        /// exception and no file.
        /// </summary>
        public void CreateAddressLabelPdfFromAddressSetWithPlaceholder(int addressSetId, string placeholderText, bool pvst, string outputPath)
        {
            try
            {
                var addressSet = Settings._instance.addressSets.GetAddressSetByID(addressSetId);
                if (addressSet == null)
                {
                    throw new ArgumentException($"AddressSet with ID {addressSetId} not found");
                }

                if (addressSet.KasPersons == null || addressSet.KasPersons.Count == 0)
                {
                    throw new ArgumentException($"AddressSet with ID {addressSetId} contains no addresses");
                }

                var addresses = new List<string>();
                var addressesInternational = new List<string>();
                // Sender prefix shared by every label: the customer's sender_address flattened to
                // one line, opened with <font6> so it is drawn small, and closed with the two
                // characters backslash-n, which ParseStyledText turns into a line break. It stays
                // null when the owner has no customer record or no sender text, or when the lookup
                // throws.
                string? senderAddress = null;
                try
                {
                    var customer = Settings._instance.customers.customers.FirstOrDefault(c => c.ID == addressSet.owner_id);
                    if (customer != null && !string.IsNullOrWhiteSpace(customer.sender_address))
                    {
                        senderAddress = ("<font6>" + customer.sender_address.Replace("\n"," ").Trim()) + "\\n";
                    }
                }
                catch
                {
                    senderAddress = null;
                }

                // German persons are sorted by used_plz, so labels come out in postal-code order.
                // Each label is the sender prefix, an optional bold PvSt line, a small ID line,
                // then the address markup from AddressCreator; a person whose markup is blank gets
                // no label.
                foreach (KasPerson person in addressSet.KasPersons.Where(person => person.IsGermany()).OrderBy(person => person.used_plz))
                {
                    // Each label starts from the shared prefix; strings are immutable, so
                    // appending to finalAddress never changes senderAddress.
                    string finalAddress = senderAddress ?? "";
                    var addrFinalString = AddressCreator.CreateFinalMarkdownString(person.id);
                    // id selects the address markup, while refsid is the number printed on the
                    // label.
                    int id = person.refsid;
                    if (!string.IsNullOrWhiteSpace(addrFinalString))
                    {
                        // The leading </font6> ends the small sender style so the PvSt line is
                        // drawn bold at normal size, and the trailing <font6> makes the ID line
                        // small again; the ZKZ comes from the global pdfExport settings, not
                        // _settings.
                        if (pvst) finalAddress += "</font6>**PvSt, DP AG, Entgelt bezahlt, ZKZ " + Settings._instance.pdfExport.rsZKZ + "**\n<font6>";
                        finalAddress += $"ID: {id}\n</font6>";
                        // Combine address with sender address
                        if (!string.IsNullOrEmpty(finalAddress))
                        {
                            addresses.Add(finalAddress + addrFinalString);
                        }
                        else
                        {
                            addresses.Add(addrFinalString);
                        }
                    }
                }

                // Non-German persons go to a separate list ordered by land, then used_plz, so each
                // country's labels stay together.
                foreach (KasPerson person in addressSet.KasPersons.Where(person => !person.IsGermany()).OrderBy(person => person.land).ThenBy(person => person.used_plz))
                {
                    string finalAddress = senderAddress ?? "";
                    var addrFinalString = AddressCreator.CreateFinalMarkdownString(person.id);
                    int id = person.refsid;
                    if (!string.IsNullOrWhiteSpace(addrFinalString))
                    {
                        if (pvst) finalAddress += "</font6>**PvSt, DP AG, Entgelt bezahlt, ZKZ " + Settings._instance.pdfExport.rsZKZ + "**\n<font6>";
                        finalAddress += $"ID: {id}\n</font6>";
                        // Combine address with sender address
                        if (!string.IsNullOrEmpty(finalAddress))
                        {
                            addressesInternational.Add(finalAddress + addrFinalString);
                        }
                        else
                        {
                            addressesInternational.Add(addrFinalString);
                        }
                    }
                }

                // Reached when every person was filtered out or had blank markup; the method
                // returns before writing any label PDF or running sheet.
                if (addresses.Count == 0 && addressesInternational.Count == 0)
                {
                    MessageBox.Show(MainWindow._instance, "Keine validen Adressen konnten generiert werden. Abbruch.", "Fehler", MessageBoxButton.Ok);
                    return;
                }

                // The suffix goes before the extension, e.g. "out.pdf" becomes
                // "out-international.pdf" and "out.PDF" becomes "out-international.PDF".
                string pathInter = Path.ChangeExtension(outputPath, null) + "-international" + Path.GetExtension(outputPath);
                // Each call lays out and saves its own PDF with the placeholder in its first cell,
                // so when both lists have labels the placeholder appears once in each.
                if (addresses.Count > 0)
                {
                    CreateAddressLabelPdfWithPlaceholder(addresses, placeholderText, outputPath, pvst);
                }

                if (addressesInternational.Count > 0)
                {
                    CreateAddressLabelPdfWithPlaceholder(addressesInternational, placeholderText, pathInter, pvst);
                }

                // Running-sheet names are derived from outputPath, and both the German and the
                // international sheets are written whichever label PDFs were created.
                if (_settings.exportRunningSheets)
                {
                    ExportRunningSheets(addressSetId, outputPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error while creating address label pdf from address set with placeholder: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Lays the label strings onto as many A4 pages as needed and saves them to outputPath. The
        /// placeholder always takes the very first cell. Example with a 3 × 8 grid (24 cells) and
        /// 30 addresses: page 1 holds the placeholder plus 23 addresses, page 2 holds 7 addresses
        /// followed by 17 empty cells. A null or empty list raises ArgumentException, which the
        /// catch logs, so no PDF is written.
        /// </summary>
        public void CreateAddressLabelPdfWithPlaceholder(List<string> addresses, string placeholderText, string outputPath, bool pvst)
        {
            try
            {
                if (addresses == null || addresses.Count == 0)
                {
                    throw new ArgumentException("Addresses array cannot be null or empty");
                }

                // Create a new PDF document
                PdfDocument document = new PdfDocument();
                // Track current index into real addresses (not counting the placeholder)
                int addressIndex = 0;
                // Passed by ref with addressIndex so DrawPageWithPlaceholder can clear it and
                // advance the index across pages; the loop ends only when both are done.
                bool placeholderPending = true;

                // Continue while there are addresses to place OR the placeholder hasn't been inserted yet
                while (addressIndex < addresses.Count || placeholderPending)
                {
                    // Each pass adds one page and fills every cell on it; the XGraphics is
                    // disposed before the next page is added and before Save.
                    PdfPage page = document.AddPage();
                    page.Size = PageSize.A4;

                    using (XGraphics gfx = XGraphics.FromPdfPage(page))
                    {
                        // Draw the page grid (empty cells will create automatically)
                        DrawPageWithPlaceholder(gfx, addresses, ref addressIndex, ref placeholderPending, placeholderText, pvst);
                    }
                }

                // Save the document
                document.Save(outputPath);
            }
            catch (Exception ex)
            {
                Logger.Log("Error while creating address label pdf with placeholder: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Fills one page row by row, left to right within a row. The ref flag, which is the
        /// caller's placeholderPending, puts the placeholder into the first cell and is then
        /// cleared; addressIndex moves past each address drawn, and cells after the last address
        /// are drawn empty. Cell origins are the top-left margins plus whole cell widths and
        /// heights, converted to points.
        /// </summary>
        private void DrawPageWithPlaceholder(XGraphics gfx, List<string> addresses, ref int addressIndex, ref bool isFirstCell,
                                    string placeholderText, bool pvst)
        {
            try
            {
                for (int row = 0; row < _settings.rowsPerPage; row++)
                {
                    for (int col = 0; col < _settings.columnsPerPage; col++)
                    {
                        // Example: with a 10 mm left margin, 0 mm right margin and 2 columns, the
                        // cell width is (210 − 10 − 0) / 2 = 105 mm, so column 1 starts at 10 +
                        // 105 = 115 mm ≈ 326 pt.
                        double x = MmToPoints(_settings.pageMarginLeftMm + col * GetCellWidthMm());
                        double y = MmToPoints(_settings.pageMarginTopMm + row * GetCellHeightMm());

                        if (isFirstCell)
                        {
                            DrawCell(gfx, x, y, pvst, placeholderText, true);
                            isFirstCell = false;
                        }
                        else if (addressIndex < addresses.Count)
                        {
                            DrawCell(gfx, x, y, pvst, addresses[addressIndex], false);
                            addressIndex++;
                        }
                        else
                        {
                            DrawEmptyCell(gfx, x, y);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error while drawing page with placholder: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Draws one label cell at (x, y) using the grid cell size. The rectangle uses a
        /// transparent pen, so it leaves no visible border. In PvSt mode every real address gets
        /// the Pressepost image and the placeholder does not; the text is then laid out over the
        /// same cell.
        /// </summary>
        private void DrawCell(XGraphics gfx, double x, double y, bool pvst, string address, bool isPlaceholer = false)
        {
            try
            {
                double cellWidth = MmToPoints(GetCellWidthMm());
                double cellHeight = MmToPoints(GetCellHeightMm());
                XRect cell = new XRect(x, y, cellWidth, cellHeight);

                gfx.DrawRectangle(XPens.Transparent, cell);

                if (pvst && !isPlaceholer)
                {
                    InsertDPPressepostImage(gfx, cell);
                }

                if (!string.IsNullOrEmpty(address))
                {
                    DrawMarkdownText(gfx, address, x, y, cellWidth, cellHeight);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error while drawing cell: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Draws the JPEG from the assets folder, resolved against the current working directory,
        /// at a fixed 47.3 × 14.8 pt. It is right-aligned against the cell's right padding and
        /// placed below one small-font line plus one regular-font line, less 3 pt. Example: cell
        /// right edge 198.4 pt and 2 mm padding (≈ 5.67 pt) give x ≈ 198.4 − 47.3 − 5.67 ≈ 145.4
        /// pt. Padding values come from the global pdfExport settings. A missing image is logged
        /// and the cell is drawn without it.
        /// </summary>
        public void InsertDPPressepostImage(XGraphics gfx, XRect cell)
        {
            try
            {
                string imagePath = Path.Combine("assets", "DP_VerkVermerk_PresseP_NAT.jpg");

                if (!File.Exists(imagePath))
                {
                    Logger.Log($"Image not found: {imagePath}", Logger.LogType.Error);
                    return;
                }

                using (XImage image = XImage.FromFile(imagePath))
                {
                    double imageX =  cell.Right - 47.3 - MmToPoints(Settings._instance.pdfExport.cellPaddingRightMm);
                    double imageY = cell.Top + MmToPoints(Settings._instance.pdfExport.cellPaddingTopMm) + _smallFont.Height + _regularFont.Height - 3;

                    gfx.DrawImage(image, imageX, imageY, 47.3, 14.8);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error while inserting Pressepost image: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Draws only the transparent-pen rectangle, so a cell after the last address stays blank.
        /// </summary>
        private void DrawEmptyCell(XGraphics gfx, double x, double y)
        {
            try
            {
                double cellWidth = MmToPoints(GetCellWidthMm());
                double cellHeight = MmToPoints(GetCellHeightMm());
                XRect cell = new XRect(x, y, cellWidth, cellHeight);

                gfx.DrawRectangle(XPens.Transparent, cell);
            }
            catch (Exception ex)
            {
                Logger.Log("Error while drawing empty cell: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Lays out marked-up text inside the cell's padding: parses it into styled tokens, wraps
        /// them to the inner width and draws line by line downward from the top padding. A line is
        /// drawn only if it ends at or above the inner bottom edge; the first line that would cross
        /// that edge, and every line after it, is dropped without a log entry. Padding larger than
        /// the cell clamps the inner size to 0.
        /// </summary>
        private void DrawMarkdownText(XGraphics gfx, string text, double x, double y, double cellWidth, double cellHeight)
        {
            try
            {
                double innerPaddingLeft = MmToPoints(_settings.cellPaddingLeftMm);
                double innerPaddingRight = MmToPoints(_settings.cellPaddingRightMm);
                double innerPaddingTop = MmToPoints(_settings.cellPaddingTopMm);
                double innerPaddingBottom = MmToPoints(_settings.cellPaddingBottomMm);
                double maxWidth = Math.Max(0, cellWidth - innerPaddingLeft - innerPaddingRight);
                double maxHeight = Math.Max(0, cellHeight - innerPaddingTop - innerPaddingBottom);

                // Strip markdown markers for measurement and rendering
                List<TextToken> tokens = ParseStyledText(text);
                List<List<TextRun>> lines = WrapRunsToLines(gfx, tokens, maxWidth);

                double currentY = y + innerPaddingTop;
                double bottomLimit = y + innerPaddingTop + maxHeight;

                foreach (var line in lines)
                {
                    double lineHeight = GetLineHeightForRuns(line);
                    // The 0.001 pt slack keeps a line that ends exactly at the bottom from being
                    // rejected through floating-point rounding. Example: with 60 pt of inner
                    // height and 10.56 pt lines, five lines fit (52.8 pt), and the sixth would end
                    // at 63.36 pt, so the loop stops.
                    if (currentY + lineHeight > bottomLimit + 0.001) break;

                    DrawLineRuns(gfx, line, x + innerPaddingLeft, currentY);
                    currentY += lineHeight;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error while drawing markdown text: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Splits label markup into tokens that each carry one style, plus empty tokens that mark
        /// line breaks. A real newline or the two characters backslash-n is a break, &lt;font6&gt;
        /// switches to Small until &lt;/font6&gt; returns to Regular, ** toggles bold, and \r is
        /// dropped. A break does not reset the style, and markers never appear in token text.
        /// Example: "&lt;font6&gt;A\n&lt;/font6&gt;**B**C" gives Small "A", a break, Bold "B",
        /// Regular "C".
        /// </summary>
        private List<TextToken> ParseStyledText(string text)
        {
            var tokens = new List<TextToken>();
            if (string.IsNullOrEmpty(text)) return tokens;

            int i = 0;
            TextStyle style = TextStyle.Regular;
            var buffer = new StringBuilder();

            // Emits the pending characters as one token in the style that was active while they
            // were read; every marker calls it before changing the style, so text is never tagged
            // with the following style.
            void FlushBuffer()
            {
                if (buffer.Length > 0)
                {
                    tokens.Add(new TextToken(buffer.ToString(), style, false));
                    buffer.Clear();
                }
            }

            while (i < text.Length)
            {
                // \r is skipped, so CRLF text breaks once, at its \n.
                if (text[i] == '\r')
                {
                    i++;
                    continue;
                }

                if (text[i] == '\n')
                {
                    FlushBuffer();
                    tokens.Add(new TextToken("", style, true));
                    i++;
                    continue;
                }

                // The length guard makes sure seven characters remain before Substring is taken; a
                // marker cut off at the end stays plain text.
                if (i <= text.Length - 7 && text.Substring(i, 7) == "<font6>")
                {
                    FlushBuffer();
                    style = TextStyle.Small;
                    i += 7;
                    continue;
                }

                if (i <= text.Length - 8 && text.Substring(i, 8) == "</font6>")
                {
                    FlushBuffer();
                    style = TextStyle.Regular;
                    i += 8;
                    continue;
                }

                // ** toggles only between Bold and Regular: inside <font6> it switches to Bold at
                // normal size, and the closing ** returns to Regular, not Small.
                if (i < text.Length - 1 && text[i] == '*' && text[i + 1] == '*')
                {
                    FlushBuffer();
                    style = style == TextStyle.Bold ? TextStyle.Regular : TextStyle.Bold;
                    i += 2;
                    continue;
                }

                // The two-character sequence backslash followed by n counts as a newline; the
                // sender prefix built earlier ends with it.
                if (i < text.Length - 1 && text[i] == '\\' && text[i + 1] == 'n')
                {
                    FlushBuffer();
                    tokens.Add(new TextToken("", style, true));
                    i += 2;
                    continue;
                }

                // Any other character, including a single * or an unmatched <, is kept as text.
                buffer.Append(text[i]);
                i++;
            }

            FlushBuffer();
            return tokens;
        }

        /// <summary>
        /// Uses the tallest font among the line's runs, scaled to 88 %; a line with no runs, such
        /// as the blank line between two breaks in a row, falls back to the full regular-font
        /// height. Example: runs of height 10 and 12 give 12 × 0.88 = 10.56 pt.
        /// </summary>
        private double GetLineHeightForRuns(IEnumerable<TextRun> line)
        {
            double max = 0;
            foreach (var r in line)
            {
                if (r.Font != null)
                {
                    var h = r.Font.GetHeight();
                    if (h > max) max = h;
                }
            }

            if (max <= 0) return _regularFont.GetHeight();
            return max * 0.88;
        }

        /// <summary>
        /// Turns tokens into lines of runs that fit maxWidth. A break token closes the current
        /// line, so two breaks in a row leave an empty line. Text is cut by character, not at word
        /// boundaries: the longest prefix that fits the remaining width goes on the current line
        /// and the rest starts a new one. Example: with maxWidth 100, 60 pt already used and an 80
        /// pt token, the prefix fitting 40 pt ends this line and the remainder starts the next line
        /// at full width.
        /// </summary>
        private List<List<TextRun>> WrapRunsToLines(XGraphics gfx, List<TextToken> tokens, double maxWidth)
        {
            var lines = new List<List<TextRun>>();
            var currentLine = new List<TextRun>();
            double currentWidth = 0;

            // Closes the current line even when it is empty and starts a fresh one at width 0.
            void PushLine()
            {
                lines.Add(currentLine);
                currentLine = new List<TextRun>();
                currentWidth = 0;
            }

            foreach (var token in tokens)
            {
                if (token.LineBreak)
                {
                    PushLine();
                    continue;
                }

                // Each run keeps the font of its token's style, so measuring here and drawing in
                // DrawLineRuns use the same font.
                XFont font = token.Style switch
                {
                    TextStyle.Bold => _boldFont,
                    TextStyle.Small => _smallFont,
                    _ => _regularFont
                };

                // ParseStyledText turns every newline into a break token, so its tokens contain no
                // '\n' and give a single segment here; a token holding '\n' would be split with a
                // line break between the parts.
                var segments = token.Text.Split('\n');
                for (int segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
                {
                    var segment = segments[segmentIndex];
                    if (segment.Length > 0)
                    {
                        var remaining = segment;
                        while (!string.IsNullOrEmpty(remaining))
                        {
                            double available = maxWidth - currentWidth;
                            // A line already full to within 0.001 pt is closed first, so the next
                            // fit gets the whole width.
                            if (available <= 0.001)
                            {
                                PushLine();
                                available = maxWidth;
                            }

                            var taken = FitTextToWidth(gfx, remaining, font, available);
                            // Nothing fits in what is left of a partly filled line: close it and
                            // retry the same text on an empty line.
                            if (string.IsNullOrEmpty(taken) && currentLine.Count > 0)
                            {
                                PushLine();
                                continue;
                            }
                            // On an empty line a character too wide for the whole width is taken
                            // anyway, so the text still moves on.
                            if (string.IsNullOrEmpty(taken)) taken = remaining.Substring(0, 1);

                            currentLine.Add(new TextRun
                            {
                                Text = taken,
                                Font = font
                            });

                            // currentWidth sums the measured run widths, which DrawLineRuns
                            // reproduces when it advances x.
                            currentWidth += gfx.MeasureString(taken, font).Width;
                            remaining = remaining.Substring(taken.Length);

                            // Text left over means the taken prefix filled the line, so the rest
                            // continues on a new line.
                            if (!string.IsNullOrEmpty(remaining))
                            {
                                PushLine();
                            }
                        }
                    }

                    if (segmentIndex < segments.Length - 1)
                    {
                        PushLine();
                    }
                }
            }

            // The empty line left by a trailing break is not added, while an empty token list
            // still yields one empty line.
            if (currentLine.Count > 0 || lines.Count == 0)
            {
                lines.Add(currentLine);
            }

            return lines;
        }

        /// <summary>
        /// Draws runs left to right from the line's top-left corner, advancing x by each run's
        /// measured width, so differently styled runs join without gaps. The 10000 pt wide box with
        /// TopLeft alignment only anchors each run at its corner; its height is 1.2 × the font
        /// size. Runs with empty text are skipped.
        /// </summary>
        private void DrawLineRuns(XGraphics gfx, List<TextRun> line, double x, double y)
        {
            try
            {
                double currX = x;
                foreach (var run in line)
                {
                    if (string.IsNullOrEmpty(run.Text)) continue;

                    gfx.DrawString(run.Text, run.Font, XBrushes.Black,
                                   new XRect(currX, y, 10000, run.Font.Size * 1.2),
                                   XStringFormats.TopLeft);
                    currX += gfx.MeasureString(run.Text, run.Font).Width;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error while drawing markdown line: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Returns the longest prefix of text whose measured width is at most maxWidth, or "" when
        /// not even one character fits. After checking the whole string it binary-searches the
        /// prefix length, keeping the rule that length low fits and nothing longer than high does;
        /// mid rounds up so low always moves. Example, 10 characters of which 6 fit: 5 fits (low
        /// 5), 8 not (high 7), 6 fits (low 6), 7 not (high 6), result 6. This relies on width
        /// growing with length.
        /// </summary>
        private string FitTextToWidth(XGraphics gfx, string text, XFont font, double maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return "";

            if (gfx.MeasureString(text, font).Width <= maxWidth) return text;

            int low = 0;
            int high = text.Length;
            while (low < high)
            {
                int mid = (low + high + 1) / 2;
                var candidate = text.Substring(0, mid);
                if (gfx.MeasureString(candidate, font).Width <= maxWidth)
                {
                    low = mid;
                }
                else
                {
                    high = mid - 1;
                }
            }

            // low 0 means not even the first character fits.
            if (low <= 0) return "";
            return text.Substring(0, low);
        }

        private string? TruncateTextToWidth(XGraphics gfx, string text, XFont font, double maxWidth)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return text;

                for (int length = text.Length; length > 0; length--)
                {
                    string candidate = text.Substring(0, length);
                    double width = gfx.MeasureString(candidate, font).Width;

                    if (width <= maxWidth)
                    {
                        return candidate;
                    }
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Log("Error while truncating text to width: " + ex.Message, Logger.LogType.Error);
            }

            return null;
        }

        /// <summary>
        /// 72 points per inch divided by 25.4 mm per inch: 1 mm ≈ 2.835 pt, so 210 mm ≈ 595.3 pt.
        /// </summary>
        private double MmToPoints(double mm)
        {
            return mm * (72.0 / 25.4);
        }

        /// <summary>
        /// Label cell width: the A4 width of 210 mm minus both side margins, split evenly over
        /// columnsPerPage; e.g. 10 mm margins and 3 columns give 63.33 mm.
        /// </summary>
        private double GetCellWidthMm()
        {
            double pageWidth = 210;
            return (pageWidth - _settings.pageMarginLeftMm - _settings.pageMarginRightMm) / _settings.columnsPerPage;
        }

        /// <summary>
        /// Height counterpart using the A4 height of 297 mm; e.g. 5 mm margins and 8 rows give
        /// 35.88 mm per row.
        /// </summary>
        private double GetCellHeightMm()
        {
            double pageHeight = 297;
            return (pageHeight - _settings.pageMarginTopMm - _settings.pageMarginBottomMm) / _settings.rowsPerPage;
        }

        /// <summary>
        /// Exports running sheets (Leitzettel) for the provided set.
        /// </summary>
        /// <param name="setID">Set ID whose addresses should be grouped.</param>
        /// <param name="path">Output file path.</param>
        public void ExportRunningSheets(int setID, string path)
        {
            // Derives both names from path: a lowercase .pdf ending is removed first, so out.pdf
            // gives out-Leitzettel.pdf and out-Leitzettel-International.pdf; any other ending is
            // kept, so out.PDF gives out.PDF-Leitzettel.pdf. The German sheets are written before
            // the international ones.
            string pathInter = path;
            if (path.EndsWith(".pdf")) {
                path = path.Substring(0, path.Length - 4);
                pathInter = path;
                path += "-Leitzettel.pdf";
                pathInter += "-Leitzettel-International.pdf";
            }
            else
            {
                path += "-Leitzettel.pdf";
                pathInter += "-Leitzettel-International.pdf";
            }
            CreateGermanyRunningSheets(setID, path);
            CreateInternationalRunningSheets(setID, pathInter);
        }
        
        /// <summary>
        /// Writes one running sheet per German chunk from GroupAddresses, two per A4 page (top and
        /// bottom half), and saves the PDF to path. The page count is (chunks + 1) / 2, so 5 chunks
        /// give 3 pages with the last bottom half empty. The set supplies the document title and
        /// the owner shown on each sheet.
        /// </summary>
        public void CreateGermanyRunningSheets(int setID, string path)
        {
            var list = Settings._instance.addressSets.GetAddressSetByID(setID);
            PdfDocument document = new PdfDocument();
            document.Info.Title = "Leitzettel für " + list.Name;
            document.Info.Subject = "powered by privilin";
            document.Info.Author = "privilin";
            var grouped = GroupAddresses(setID).ToList();
            int page_num = (grouped.Count + 1) / 2;
            // On A4 (about 595 × 842 pt) each sheet is 555 pt wide and (842 − 40 − 12) / 2 ≈ 395
            // pt high; the top sheet starts at y 20 and the bottom one at 20 + 395 + 12 ≈ 427 pt.
            double margin = 20;
            double halfMargin = 20;
            double rowSpace = 12; // vertical whitespace between top and bottom halves

            for (int p = 0; p < page_num; p++)
            {
                var page = document.AddPage();
                page.Size = PageSize.A4;
                var gfx = XGraphics.FromPdfPage(page);
                double pageWidth = page.Width.Point;
                double pageHeight = page.Height.Point;
                double paperWidth = pageWidth - 2 * margin; 
                double paperHalfHeight = (pageHeight - 2 * halfMargin - rowSpace) / 2;
                double topY = halfMargin; 
                double bottomY = halfMargin + paperHalfHeight + rowSpace;
                // Running sheets use fixed Arial fonts (6 pt labels and values, 30 pt group key),
                // not the builder's configured family.
                XFont fontLabel = new XFont("Arial", 6, XFontStyleEx.Bold);
                XFont fontText = new XFont("Arial", 6, XFontStyleEx.Regular);
                XFont fontBig = new XFont("Arial", 30, XFontStyleEx.Bold);
                // Chunk index of the top sheet; the bottom sheet uses 2p + 1. Pallets are filled
                // in chunk order: with rsPalNr 1 and rsBundNrPal 4, index 5 lands on pallet 1 + 5
                // / 4 = 2 as bundle 5 % 4 + 1 = 2. When rsBundNrPal is 0 or less both values stay
                // null and the sheet leaves those fields blank.
                int bundLineIdx = (p)* 2;
                int? palNrTop = null;
                int? bundOnPalTop = null;
                if (Settings._instance.pdfExport.rsBundNrPal > 0)
                {
                    palNrTop = Settings._instance.pdfExport.rsPalNr + (bundLineIdx / Settings._instance.pdfExport.rsBundNrPal);
                    bundOnPalTop = (bundLineIdx % Settings._instance.pdfExport.rsBundNrPal) + 1;
                }
                // The last argument is the 1-based bundle number printed against the total chunk
                // count.
                DrawGermanyRunningSheet(gfx, margin, topY, paperWidth, paperHalfHeight, list, grouped[bundLineIdx], grouped, fontLabel, fontText, fontBig, palNrTop, bundOnPalTop, bundLineIdx + 1);
                bundLineIdx = (p) * 2 + 1;
                int? palNrBottom = null;
                int? bundOnPalBottom = null;
                if (Settings._instance.pdfExport.rsBundNrPal > 0)
                {
                    palNrBottom = Settings._instance.pdfExport.rsPalNr + (bundLineIdx / Settings._instance.pdfExport.rsBundNrPal);
                    bundOnPalBottom = (bundLineIdx % Settings._instance.pdfExport.rsBundNrPal) + 1;
                }
                // Drawn only when chunk 2p + 1 exists.
                if (bundLineIdx < grouped.Count)
                {
                    DrawGermanyRunningSheet(gfx, margin, bottomY, paperWidth, paperHalfHeight, list, grouped[(p) * 2 + 1], grouped, fontLabel, fontText, fontBig, palNrBottom, bundOnPalBottom, bundLineIdx + 1);
                }
            }

            document.Save(path);
        }

        /// <summary>
        /// Draws one bordered running sheet inside (x, y, w, h). result is one chunk tuple read
        /// dynamically: Item1 is the chunk number within its group, Item2 the group key, Item5 the
        /// address count. Rows sit at 10 %, 10 % and 54 % of h with the rest below, and the top two
        /// rows split at 39/20/26/15 % of w. Customer fields show bracketed placeholder text when
        /// the owner has no record.
        /// </summary>
        private void DrawGermanyRunningSheet(XGraphics gfx, double x, double y, double w, double h, KasAddressList list, dynamic result, List<(int Item1, string Item2, string Item3, string Item4, int Item5)> grouped_nums, XFont fontLabel, XFont fontText, XFont fontBig, int? pal_nr, int? bundleOnPallet, int totalBundleNumber)
        {
            string sender_address = Customer.GetCustomerByID(list.owner_id)?.sender_address ?? "[Absender]";
            string name = Customer.GetCustomerByID(list.owner_id)?.name ?? "[Kunde]";
            string Einlieferungspostleitzahl_nr = result?.Item5?.ToString() ?? "[Anzahl]";
            string Absonderungscode = result?.Item2?.ToString() ?? "[PLZ]";
            string Fraktionsbezeichnung = result?.Item1?.ToString() ?? "[Fraktion]";
            var ps = Settings._instance.pdfExport;
            // Counts the chunks in the whole list that share this chunk's group key, so the footer
            // reads chunk number over chunks in the group; a prefix cut into three chunks shows
            // "Fraktion 2/3" on its second sheet.
            int totalBundles = 0;
            foreach (var item in grouped_nums)
            {
                if (item.Item2 == result.Item2) totalBundles++;
            }
            // Outer border; every inner line is placed relative to (x, y) as a fraction of w or h.
            gfx.DrawRectangle(XPens.Black, x, y, w, h);
            double topRowH = h * 0.10;
            double secondRowH = h * 0.10;
            double thirdRowH = h * 0.54;
            // Used only to space the five lines of the lower-left block at 14 % to 70 % of 0.3 h,
            // which is 0.042 h to 0.21 h below the third row, all inside the remaining 0.26 h.
            double thirdRowRightH = h*0.3;
            gfx.DrawLine(XPens.Black, x, y + topRowH, x + w, y + topRowH);
            gfx.DrawLine(XPens.Black, x, y + topRowH + secondRowH, x + w, y + topRowH + secondRowH);
            gfx.DrawLine(XPens.Black, x, y + topRowH + secondRowH + thirdRowH, x + w, y + topRowH + secondRowH + thirdRowH);
            double secondRowFirstCol = w * 0.39; 
            double secondRowSecondCol = w * 0.20;
            double secondRowThirdCol = w * 0.26;
            double secondRowFourthCol = w * 0.15;
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol, y, x + secondRowFirstCol, y + topRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol + secondRowSecondCol, y, x + secondRowFirstCol + secondRowSecondCol, y + topRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol, y, x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol, y + topRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol, y + topRowH, x + secondRowFirstCol, y + topRowH + secondRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol + secondRowSecondCol, y + topRowH, x + secondRowFirstCol + secondRowSecondCol, y + topRowH + secondRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol, y + topRowH, x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol, y + topRowH + secondRowH);
            // The third row splits at 55 % of w: group key on the left, a labelled empty area on
            // the right.
            double thirdRowFirstCol = x + w * 0.55;
            
            gfx.DrawLine(XPens.Black, thirdRowFirstCol, y + topRowH + secondRowH, thirdRowFirstCol, y + topRowH + secondRowH + thirdRowH);
            // The bottom block splits at 42 % of w: labelled fields on the left, a labelled empty
            // field on the right.
            double fourthRowFirstCol = w * 0.42;
            gfx.DrawLine(XPens.Black, x + fourthRowFirstCol, y + topRowH + secondRowH + thirdRowH, x + fourthRowFirstCol,  y + h);
            double rightY1 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.14);
            double rightY2 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.28);
            double rightY3 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.42);
            double rightY4 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.56);
            double rightY5 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.70);
            gfx.DrawLine(XPens.Black, x, rightY1, x + fourthRowFirstCol, rightY1);
            gfx.DrawLine(XPens.Black, x, rightY2, x + fourthRowFirstCol, rightY2);
            gfx.DrawLine(XPens.Black, x, rightY3, x + fourthRowFirstCol, rightY3);
            gfx.DrawLine(XPens.Black, x, rightY4, x + fourthRowFirstCol, rightY4);
            gfx.DrawLine(XPens.Black, x, rightY5, x + fourthRowFirstCol, rightY5);
            gfx.DrawString("Absender:", fontLabel, XBrushes.Black, new XRect(x + 5, y + 4, secondRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Kunden-Nr. Absender:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + 5, y + 4, secondRowSecondCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("ZKZ/Titel:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + 5, y + 4, secondRowThirdCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Anzahl Sendungen:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol + 5, y + 4, secondRowFourthCol - 10, 14), XStringFormats.TopLeft);

            gfx.DrawString(sender_address, fontText, XBrushes.Black, new XRect(x + 5, y + 20, secondRowFirstCol - 10, topRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsKNrAbs, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + 5, y + 20, secondRowSecondCol - 10, topRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsZKZ, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + 5, y + 20, secondRowThirdCol - 10, topRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(Einlieferungspostleitzahl_nr, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol + 5, y + 20, secondRowFourthCol - 10, topRowH - 22), XStringFormats.TopLeft);
            
            gfx.DrawString("Einlieferer:", fontLabel, XBrushes.Black, new XRect(x + 5, y + topRowH + 4, secondRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Kunden-Nr. Einlieferer:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + 5, y + topRowH + 4, secondRowSecondCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Interne Vermerke:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + 5, y + topRowH + 4, secondRowThirdCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Laufzeit", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol + 5, y + topRowH + 4, secondRowFourthCol - 10, 14), XStringFormats.TopLeft);

            gfx.DrawString(name, fontText, XBrushes.Black, new XRect(x + 5, y + topRowH + 20, secondRowFirstCol - 10, secondRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsKNrEmp, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + 5, y + topRowH + 20, secondRowSecondCol - 10, secondRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsIntVer, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + 5, y + topRowH + 20, secondRowThirdCol - 10, secondRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsLaufz, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol + 5, y + topRowH + 20, secondRowFourthCol - 10, secondRowH - 22), XStringFormats.TopLeft);
            
            // The group key and the fixed heading share the left half and the same top; the
            // heading's box is 80 pt shorter, so its centre sits 40 pt above the key's.
            gfx.DrawString(Absonderungscode, fontBig, XBrushes.Black, new XRect(x + 5, y + topRowH + secondRowH + 5, w * 0.50 - 10, thirdRowH - 10), XStringFormats.Center);
            gfx.DrawString("PRESSE/ELN", fontBig, XBrushes.Black, new XRect(x + 5, y + topRowH + secondRowH + 5, w * 0.50 - 10, thirdRowH - 90), XStringFormats.Center);
            gfx.DrawString($"Fraktion {Fraktionsbezeichnung}/{totalBundles}", fontText, XBrushes.Black, new XRect(x + 5, y + topRowH + secondRowH + thirdRowH - 18, w * 0.50 - 10, 14), XStringFormats.CenterLeft);

            gfx.DrawString("Bereich für postalische Zwecke:", fontLabel, XBrushes.Black, new XRect(thirdRowFirstCol + 5, y + topRowH + secondRowH + 4, w - (thirdRowFirstCol - x) - 10, 14), XStringFormats.TopLeft);

            gfx.DrawString("Einlieferungsdatum:", fontLabel, XBrushes.Black, new XRect(x + 5, y + topRowH + secondRowH + thirdRowH + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("AM-Auftragsnummer:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY1 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Bundgewicht:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY2 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Paletten-Nr.:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY3 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Bund-Nr./Bunde auf Palette:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY4 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Bund-Nr. von Gesamtanzahl:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY5 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            // Values start 55 % into the lower-left block and are right-aligned 5 pt inside its
            // right edge, beside their labels.
            double rightValColX = x + fourthRowFirstCol * 0.55;
            double rightValColW = fourthRowFirstCol - (rightValColX - x) - 5;
            gfx.DrawString(ps.rsEinldat, fontText, XBrushes.Black, new XRect(rightValColX, y + topRowH + secondRowH + thirdRowH + 4, rightValColW, 14), XStringFormats.TopRight);
            gfx.DrawString(ps.rsAMANr, fontText, XBrushes.Black, new XRect(rightValColX, rightY1 + 4, rightValColW, 14), XStringFormats.TopRight);
            gfx.DrawString(ps.rsBundGew, fontText, XBrushes.Black, new XRect(rightValColX, rightY2 + 4, rightValColW, 14), XStringFormats.TopRight);
            if (ps.rsBundNrPal > 0)
            {
                gfx.DrawString(pal_nr?.ToString() ?? string.Empty, fontText, XBrushes.Black, new XRect(rightValColX, rightY3 + 4, rightValColW, 14), XStringFormats.TopRight);
                gfx.DrawString($"{bundleOnPallet}/{ps.rsBundNrPal}", fontText, XBrushes.Black, new XRect(rightValColX, rightY4 + 4, rightValColW, 14), XStringFormats.TopRight);
            }
            // Bundle number from the caller's 1-based index over the number of chunks in this
            // list.
            gfx.DrawString($"{totalBundleNumber}/{grouped_nums.Count}", fontText, XBrushes.Black, new XRect(rightValColX, rightY5 + 4, rightValColW, 14), XStringFormats.TopRight);
            gfx.DrawString("Feld für Palettenlabel/NVE:", fontLabel, XBrushes.Black, new XRect(x + fourthRowFirstCol + 5, y + topRowH + secondRowH + thirdRowH + 4, w - fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
        }

        /// <summary>
        /// Same two-per-page scheme as the German sheets, over chunks from
        /// GroupAddressesInternational; here the bottom half's pallet values are computed only when
        /// that half is drawn. Chunk indexes, and so pallet and bundle numbers, start again from
        /// the first chunk, independent of the German sheets.
        /// </summary>
        public void CreateInternationalRunningSheets(int setID, string path)
        {
            var list = Settings._instance.addressSets.GetAddressSetByID(setID);
            PdfDocument document = new PdfDocument();
            document.Info.Title = "Leitzettel für " + list.Name;
            document.Info.Subject = "powered by privilin";
            document.Info.Author = "privilin";
            var grouped = GroupAddressesInternational(setID).ToList();
            int page_num = (grouped.Count + 1) / 2;
            double margin = 20;
            double halfMargin = 20;
            double rowSpace = 12; // vertical whitespace between top and bottom halves

            for (int p = 0; p < page_num; p++)
            {
                var page = document.AddPage();
                page.Size = PageSize.A4;
                var gfx = XGraphics.FromPdfPage(page);
                double pageWidth = page.Width.Point;
                double pageHeight = page.Height.Point;
                double paperWidth = pageWidth - 2 * margin; 
                double paperHalfHeight = (pageHeight - 2 * halfMargin - rowSpace) / 2;
                double topY = halfMargin; 
                double bottomY = halfMargin + paperHalfHeight + rowSpace;
                XFont fontLabel = new XFont("Arial", 6, XFontStyleEx.Bold);
                XFont fontText = new XFont("Arial", 6, XFontStyleEx.Regular);
                XFont fontBig = new XFont("Arial", 30, XFontStyleEx.Bold);
                int bundLineIdx = (p) * 2;
                int? palNrTop = null;
                int? bundOnPalTop = null;
                if (Settings._instance.pdfExport.rsBundNrPal > 0)
                {
                    palNrTop = Settings._instance.pdfExport.rsPalNr + (bundLineIdx / Settings._instance.pdfExport.rsBundNrPal);
                    bundOnPalTop = (bundLineIdx % Settings._instance.pdfExport.rsBundNrPal) + 1;
                }
                DrawInternationalRunningSheet(gfx, margin, topY, paperWidth, paperHalfHeight, list, grouped[bundLineIdx], grouped, fontLabel, fontText, fontBig, palNrTop, bundOnPalTop, bundLineIdx + 1);
                if (bundLineIdx + 1 < grouped.Count)
                {
                    bundLineIdx++;
                    int? palNrBottom = null;
                    int? bundOnPalBottom = null;
                    if (Settings._instance.pdfExport.rsBundNrPal > 0)
                    {
                        palNrBottom = Settings._instance.pdfExport.rsPalNr + (bundLineIdx / Settings._instance.pdfExport.rsBundNrPal);
                        bundOnPalBottom = (bundLineIdx % Settings._instance.pdfExport.rsBundNrPal) + 1;
                    }
                    DrawInternationalRunningSheet(gfx, margin, bottomY, paperWidth, paperHalfHeight, list, grouped[bundLineIdx], grouped, fontLabel, fontText, fontBig, palNrBottom, bundOnPalBottom, bundLineIdx + 1);
                }
            }

            document.Save(path);
        }

        /// <summary>
        /// Draws the same layout as DrawGermanyRunningSheet; the group key shown in large type and
        /// used for the Fraktion count is the chunk's land value rather than a postal-code prefix.
        /// </summary>
        private void DrawInternationalRunningSheet(XGraphics gfx, double x, double y, double w, double h, KasAddressList list, dynamic result, List<(int Item1, string Item2, string Item3, string Item4, int Item5)> grouped_nums, XFont fontLabel, XFont fontText, XFont fontBig, int? pal_nr, int? bundleOnPallet, int totalBundleNumber, string category = "ECONOMY Non-EU")
        {
            string sender_address = Customer.GetCustomerByID(list.owner_id)?.sender_address ?? "[Absender]";
            string name = Customer.GetCustomerByID(list.owner_id)?.name ?? "[Kunde]";
            string Einlieferungspostleitzahl_nr = result?.Item5?.ToString() ?? "[Anzahl]";
            string Absonderungscode = result?.Item2?.ToString() ?? "[PLZ]";
            string Fraktionsbezeichnung = result?.Item1?.ToString() ?? "[Fraktion]";
            var ps = Settings._instance.pdfExport;
            int totalBundles = 0;
            foreach (var item in grouped_nums)
            {
                if (item.Item2 == result.Item2) totalBundles++;
            }
            gfx.DrawRectangle(XPens.Black, x, y, w, h);
            double topRowH = h * 0.10;
            double secondRowH = h * 0.10;
            double thirdRowH = h * 0.54;
            double thirdRowRightH = h*0.3;
            gfx.DrawLine(XPens.Black, x, y + topRowH, x + w, y + topRowH);
            gfx.DrawLine(XPens.Black, x, y + topRowH + secondRowH, x + w, y + topRowH + secondRowH);
            gfx.DrawLine(XPens.Black, x, y + topRowH + secondRowH + thirdRowH, x + w, y + topRowH + secondRowH + thirdRowH);
            double secondRowFirstCol = w * 0.39; 
            double secondRowSecondCol = w * 0.20;
            double secondRowThirdCol = w * 0.26;
            double secondRowFourthCol = w * 0.15;
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol, y, x + secondRowFirstCol, y + topRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol + secondRowSecondCol, y, x + secondRowFirstCol + secondRowSecondCol, y + topRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol, y, x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol, y + topRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol, y + topRowH, x + secondRowFirstCol, y + topRowH + secondRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol + secondRowSecondCol, y + topRowH, x + secondRowFirstCol + secondRowSecondCol, y + topRowH + secondRowH);
            gfx.DrawLine(XPens.Black, x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol, y + topRowH, x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol, y + topRowH + secondRowH);
            double thirdRowFirstCol = x + w * 0.55;
            
            gfx.DrawLine(XPens.Black, thirdRowFirstCol, y + topRowH + secondRowH, thirdRowFirstCol, y + topRowH + secondRowH + thirdRowH);
            double fourthRowFirstCol = w * 0.42;
            gfx.DrawLine(XPens.Black, x + fourthRowFirstCol, y + topRowH + secondRowH + thirdRowH, x + fourthRowFirstCol,  y + h);
            double rightY1 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.14);
            double rightY2 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.28);
            double rightY3 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.42);
            double rightY4 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.56);
            double rightY5 = y + topRowH + secondRowH + thirdRowH + (thirdRowRightH * 0.70);
            gfx.DrawLine(XPens.Black, x, rightY1, x + fourthRowFirstCol, rightY1);
            gfx.DrawLine(XPens.Black, x, rightY2, x + fourthRowFirstCol, rightY2);
            gfx.DrawLine(XPens.Black, x, rightY3, x + fourthRowFirstCol, rightY3);
            gfx.DrawLine(XPens.Black, x, rightY4, x + fourthRowFirstCol, rightY4);
            gfx.DrawLine(XPens.Black, x, rightY5, x + fourthRowFirstCol, rightY5);
            gfx.DrawString("Absender:", fontLabel, XBrushes.Black, new XRect(x + 5, y + 4, secondRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Kunden-Nr. Absender:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + 5, y + 4, secondRowSecondCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("ZKZ/Titel:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + 5, y + 4, secondRowThirdCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Anzahl Sendungen:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol + 5, y + 4, secondRowFourthCol - 10, 14), XStringFormats.TopLeft);

            gfx.DrawString(sender_address, fontText, XBrushes.Black, new XRect(x + 5, y + 20, secondRowFirstCol - 10, topRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsKNrAbs, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + 5, y + 20, secondRowSecondCol - 10, topRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsZKZ, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + 5, y + 20, secondRowThirdCol - 10, topRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(Einlieferungspostleitzahl_nr, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol + 5, y + 20, secondRowFourthCol - 10, topRowH - 22), XStringFormats.TopLeft);
            
            gfx.DrawString("Einlieferer:", fontLabel, XBrushes.Black, new XRect(x + 5, y + topRowH + 4, secondRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Kunden-Nr. Einlieferer:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + 5, y + topRowH + 4, secondRowSecondCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Interne Vermerke:", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + 5, y + topRowH + 4, secondRowThirdCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Laufzeit", fontLabel, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol + 5, y + topRowH + 4, secondRowFourthCol - 10, 14), XStringFormats.TopLeft);

            gfx.DrawString(name, fontText, XBrushes.Black, new XRect(x + 5, y + topRowH + 20, secondRowFirstCol - 10, secondRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsKNrEmp, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + 5, y + topRowH + 20, secondRowSecondCol - 10, secondRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsIntVer, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + 5, y + topRowH + 20, secondRowThirdCol - 10, secondRowH - 22), XStringFormats.TopLeft);
            gfx.DrawString(ps.rsLaufz, fontText, XBrushes.Black, new XRect(x + secondRowFirstCol + secondRowSecondCol + secondRowThirdCol + 5, y + topRowH + 20, secondRowFourthCol - 10, secondRowH - 22), XStringFormats.TopLeft);
            
            gfx.DrawString(Absonderungscode, fontBig, XBrushes.Black, new XRect(x + 5, y + topRowH + secondRowH + 5, w * 0.50 - 10, thirdRowH - 10), XStringFormats.Center);
            gfx.DrawString("PRESSE/ELN", fontBig, XBrushes.Black, new XRect(x + 5, y + topRowH + secondRowH + 5, w * 0.50 - 10, thirdRowH - 90), XStringFormats.Center);
            gfx.DrawString($"Fraktion {Fraktionsbezeichnung}/{totalBundles}", fontText, XBrushes.Black, new XRect(x + 5, y + topRowH + secondRowH + thirdRowH - 18, w * 0.50 - 10, 14), XStringFormats.CenterLeft);

            gfx.DrawString("Bereich für postalische Zwecke:", fontLabel, XBrushes.Black, new XRect(thirdRowFirstCol + 5, y + topRowH + secondRowH + 4, w - (thirdRowFirstCol - x) - 10, 14), XStringFormats.TopLeft);

            gfx.DrawString("Einlieferungsdatum:", fontLabel, XBrushes.Black, new XRect(x + 5, y + topRowH + secondRowH + thirdRowH + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("AM-Auftragsnummer:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY1 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Bundgewicht:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY2 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Paletten-Nr.:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY3 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Bund-Nr./Bunde auf Palette:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY4 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            gfx.DrawString("Bund-Nr. von Gesamtanzahl:", fontLabel, XBrushes.Black, new XRect(x + 5, rightY5 + 4, fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
            double rightValColX = x + fourthRowFirstCol * 0.55;
            double rightValColW = fourthRowFirstCol - (rightValColX - x) - 5;
            gfx.DrawString(ps.rsEinldat, fontText, XBrushes.Black, new XRect(rightValColX, y + topRowH + secondRowH + thirdRowH + 4, rightValColW, 14), XStringFormats.TopRight);
            gfx.DrawString(ps.rsAMANr, fontText, XBrushes.Black, new XRect(rightValColX, rightY1 + 4, rightValColW, 14), XStringFormats.TopRight);
            gfx.DrawString(ps.rsBundGew, fontText, XBrushes.Black, new XRect(rightValColX, rightY2 + 4, rightValColW, 14), XStringFormats.TopRight);
            if (ps.rsBundNrPal > 0)
            {
                gfx.DrawString(pal_nr?.ToString() ?? string.Empty, fontText, XBrushes.Black, new XRect(rightValColX, rightY3 + 4, rightValColW, 14), XStringFormats.TopRight);
                gfx.DrawString($"{bundleOnPallet}/{ps.rsBundNrPal}", fontText, XBrushes.Black, new XRect(rightValColX, rightY4 + 4, rightValColW, 14), XStringFormats.TopRight);
            }
            gfx.DrawString($"{totalBundleNumber}/{grouped_nums.Count}", fontText, XBrushes.Black, new XRect(rightValColX, rightY5 + 4, rightValColW, 14), XStringFormats.TopRight);
            gfx.DrawString("Feld für Palettenlabel/NVE:", fontLabel, XBrushes.Black, new XRect(x + fourthRowFirstCol + 5, y + topRowH + secondRowH + thirdRowH + 4, w - fourthRowFirstCol - 10, 14), XStringFormats.TopLeft);
        }

        /// <summary>
        /// Cuts the set's German persons into running-sheet chunks. A person needs a used_plz of at
        /// least two characters; persons are sorted by used_plz and grouped by its first two
        /// characters, and the groups keep that sorted order. Each group is split into runs of
        /// rsNumGrouped persons, which must be positive. The tuple holds the chunk number in its
        /// group from 1, the prefix, the first and last used_plz, and the count. Example: 250
        /// persons under prefix "10" with chunk size 100 give counts 100, 100 and 50.
        /// </summary>
        public List<(int Item1, string Item2, string Item3, string Item4, int Item5)> GroupAddresses(int setID)
        {
            var list = Settings._instance.addressSets.GetAddressSetByID(setID);

            var maxNum = Settings._instance.pdfExport.rsNumGrouped;
            int stpoint = 2;
            if (list == null) throw new Exception("AddressSet nicht gefunden");

            var result = new List<(int, string, string, string, int)>();

            foreach (var group in list.KasPersons
                         .Where(x => !string.IsNullOrEmpty(x?.used_plz) && x.used_plz.Length >= stpoint && x.IsGermany())
                         .OrderBy(x => x.used_plz)
                         .GroupBy(x => x.used_plz.Substring(0, stpoint))
                         .ToList())
            {
                string numGroup = group.Key;
                int groupIndex = 0;

                for (var start = 0; start < group.Count(); start += maxNum)
                {
                    groupIndex++;
                    // The last chunk of a group takes whatever is left, so count is min(maxNum,
                    // remaining).
                    int count = Math.Min(maxNum, group.Count() - start);
                    string plzStart = group.ElementAt(start).used_plz;
                    string plzEnd = group.ElementAt(start + count - 1).used_plz;

                    result.Add((
                        groupIndex,
                        numGroup,
                        plzStart,
                        plzEnd,
                        count
                    ));
                }
            }

            return result;
        }

        /// <summary>
        /// Same chunking for non-German persons with a non-empty used_plz, grouped by land instead
        /// of a prefix. Sorting by used_plz happens before grouping, so each country's chunks run
        /// in postal-code order and countries appear in the order of their lowest used_plz, not
        /// alphabetically by land.
        /// </summary>
        public List<(int Item1, string Item2, string Item3, string Item4, int Item5)> GroupAddressesInternational(int setID)
        {
            var maxNum = Settings._instance.pdfExport.rsNumGrouped;
            var list = Settings._instance.addressSets.GetAddressSetByID(setID);
            if (list == null) throw new Exception("AddressSet nicht gefunden");

            var result = new List<(int, string, string, string, int)>();

            foreach (var group in list.KasPersons
                         .Where(x => !string.IsNullOrEmpty(x?.used_plz) && !x.IsGermany())
                         .OrderBy(x => x.used_plz)
                         .GroupBy(x => x.land)
                         .ToList())
            {
                string numGroup = group.Key;
                int groupIndex = 0;

                for (var start = 0; start < group.Count(); start += maxNum)
                {
                    groupIndex++;
                    int count = Math.Min(maxNum, group.Count() - start);
                    string plzStart = group.ElementAt(start).used_plz;
                    string plzEnd = group.ElementAt(start + count - 1).used_plz;

                    result.Add((
                        groupIndex,
                        numGroup,
                        plzStart,
                        plzEnd,
                        count
                    ));
                }
            }

            return result;
        }

        /// <summary>
        /// Style of a parsed token: Regular and Bold use the normal font size, Small uses the
        /// &lt;font6&gt; size.
        /// </summary>
        private enum TextStyle
        {
            Regular,
            Bold,
            Small
        }

        /// <summary>
        /// One parser output unit: a piece of text in one style or, when LineBreak is true, an
        /// empty break marker that still carries the active style.
        /// </summary>
        private sealed class TextToken
        {
            public string Text { get; }
            public TextStyle Style { get; }
            public bool LineBreak { get; }

            public TextToken(string text, TextStyle style, bool lineBreak = false)
            {
                Text = text;
                Style = style;
                LineBreak = lineBreak;
            }
        }

        /// <summary>
        /// A measured piece of one wrapped line, drawn with Font; DrawLineRuns places runs side by
        /// side.
        /// </summary>
        private sealed class TextRun
        {
            public string Text { get; set; } = "";
            public XFont? Font { get; set; }
            public bool LineBreakAfter { get; set; }
        }
    }
}
