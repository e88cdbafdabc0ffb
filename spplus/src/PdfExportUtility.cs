/*
 * Builds a PDF report of the generated courses and saves it to the given path. The report has an
 * overview table, then one or more pages per course listing its students, then a table of students
 * who lack an assignment in at least one of four semesters. All three sections paginate the same
 * way. Each row's height is measured from its word-wrapped text, and a new A4 page starts when the
 * row would pass the bottom margin plus the reserved footer band. Measuring and drawing both go
 * through WrapText, so a cell's measured height matches what is drawn as long as both get the same
 * width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace spplus;

public static class PdfExportUtility
{
    /// <summary>
    /// Font family name used for every XFont on every page; the fonts are created again for each
    /// page.
    /// </summary>
    private const string FontFamily = "Cantarell";
    /// <summary>
    /// Page margin in points on all sides. At 72 points per inch this is half an inch.
    /// </summary>
    private const double Margin = 36;
    /// <summary>
    /// Height reserved above the bottom margin for the footer. Table rows stop at page height minus
    /// Margin minus this value, which is 842 - 36 - 28 = 778 on an A4 page.
    /// </summary>
    private const double FooterHeight = 28;
    private static readonly XBrush FooterBrush = XBrushes.Gray;

    /// <summary>
    /// Writes the whole report to filepath, overwriting through PdfDocument.Save. The sections are
    /// added in a fixed order: overview, course pages, missing-students report.
    /// </summary>
    public static void ExportGeneratedCourses(string filepath)
    {
        var document = new PdfDocument
        {
            Info =
            {
                Title = "spplus - generierte Kurse",
                Author = "spplus",
                Creator = "spplus"
            }
        };

        // Sorts by semester and then by sport name. OrderBy is stable, so courses with the same
        // semester and sport keep their generated order. The overview's numbering and per-semester
        // counters depend on this order.
        List<(int Semester, CourseCrafter.CourseInstance Instance)> courses = CourseCrafter.GeneratedCourses
            .OrderBy(course => course.semester)
            .ThenBy(course => course.course.Sport.Name)
            .ToList();

        // With no generated courses the file holds a single notice page, and no student or missing
        // report is produced.
        if (courses.Count == 0)
        {
            RenderEmptyDocument(document);
            document.Save(filepath);
            return;
        }

        RenderCoursesOverview(document, courses);

        // Keys are compared case-insensitively, and the first student in the settings list wins
        // for a duplicated ID. Course student IDs therefore match regardless of letter case.
        Dictionary<string, Student> studentsById = Settings.Instance.Students
            .GroupBy(student => student.ID, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach ((int semester, CourseCrafter.CourseInstance instance) in courses)
        {
            RenderCourse(document, (semester, instance), studentsById);
        }

        RenderMissingStudentsReport(document, studentsById, courses);

        document.Save(filepath);
    }

    /// <summary>
    /// Lists every known student who has no course in one or more of semesters 1 to 4. Each of
    /// those semesters is marked with an X.
    /// </summary>
    private static void RenderMissingStudentsReport(
        PdfDocument document,
        IReadOnlyDictionary<string, Student> studentsById,
        IReadOnlyList<(int Semester, CourseCrafter.CourseInstance Instance)> courses)
    {
        // Track which students are assigned to which semester
        Dictionary<string, bool[]> assignedSemesters = studentsById.Values
            .ToDictionary(student => student.ID, _ => new bool[4], StringComparer.OrdinalIgnoreCase);

        // Marks the semester slots each student appears in. Course entries whose IDs are not in
        // studentsById have no slot and are skipped, so such IDs never show up in this report.
        foreach ((int semester, CourseCrafter.CourseInstance instance) in courses)
        {
            // Only semesters 1 to 4 map to the four slots. Any other semester value is skipped, so
            // it cannot index outside the array.
            if (semester < 1 || semester > 4) continue;
            foreach (string studentId in instance.Students)
            {
                if (assignedSemesters.TryGetValue(studentId, out bool[]? assigned))
                {
                    assigned[semester - 1] = true;
                }
            }
        }

        // Filter students who are not assigned to at least one semester
        List<Student> missingStudents = studentsById.Values
            .Where(student => assignedSemesters.TryGetValue(student.ID, out bool[]? sems) && sems.Any(a => !a))
            .OrderBy(student => student.Name)
            .ThenBy(student => student.ID)
            .ToList();

        // Column widths add up to 470 points, which fits the 523-point content width of A4 minus
        // both margins.
        const double nrWidth = 30;
        const double idWidth = 90;
        const double nameWidth = 190;
        const double semWidth = 40;
        double[] columns = { nrWidth, idWidth, nameWidth, semWidth, semWidth, semWidth, semWidth };
        string[] headers = { "Nr.", "ID", "Name", "Sem1", "Sem2", "Sem3", "Sem4" };

        int index = 0;
        int page = 0;

        // The page == 0 condition guarantees at least one page, so the "all assigned" message
        // still gets printed when the list is empty.
        while (index < missingStudents.Count || page == 0)
        {
            PdfPage pdfPage = document.AddPage();
            ConfigurePage(pdfPage);

            using XGraphics gfx = XGraphics.FromPdfPage(pdfPage);

            var titleFont = new XFont(FontFamily, 18, XFontStyleEx.Bold);
            var subtitleFont = new XFont(FontFamily, 10, XFontStyleEx.Regular);
            var headerFont = new XFont(FontFamily, 9, XFontStyleEx.Bold);
            var textFont = new XFont(FontFamily, 8.5, XFontStyleEx.Regular);

            double width = pdfPage.Width.Point;
            double height = pdfPage.Height.Point;
            double contentWidth = width - (Margin * 2);
            double maxY = height - Margin - FooterHeight;

            double y = Margin;
            // Only the first page gets the plain title and the explanatory subtitle. Later pages
            // get a continuation title.
            string title = page == 0
                ? "Nicht zugeordnete Schülerinnen und Schüler"
                : "Fortsetzung: Nicht zugeordnete Schülerinnen und Schüler";
            gfx.DrawString(title, titleFont, XBrushes.Black,
                new XRect(Margin, y, contentWidth, 24), XStringFormats.TopLeft);
            y += 26;

            if (page == 0)
            {
                gfx.DrawString(
                    "Es werden nur Schülerinnen und Schüler aufgeführt, die in mindestens einem Semester keine Zuordnung erhalten haben.",
                    subtitleFont, XBrushes.Gray,
                    new XRect(Margin, y, contentWidth, 20), XStringFormats.TopLeft);
                y += 24;
            }

            // An empty list prints a single message instead of a table and ends the report after
            // this one page.
            if (missingStudents.Count == 0)
            {
                var emptyFont = new XFont(FontFamily, 11, XFontStyleEx.Regular);
                gfx.DrawString("Alle Schülerinnen und Schüler sind in allen vier Semestern zugeordnet.",
                    emptyFont, XBrushes.Black,
                    new XRect(Margin, y, contentWidth, 20), XStringFormats.TopLeft);
                DrawFooter(gfx, pdfPage);
                break;
            }

            // The header row is drawn again at the top of each page, before the remaining
            // students.
            y += DrawTableRow(gfx, y, columns, headers, headerFont, true);

            // index is kept across loop passes, so each new page resumes with the first student
            // that did not fit. Row numbers (index + 1) run on across pages.
            for (; index < missingStudents.Count; index++)
            {
                Student student = missingStudents[index];
                bool[] assignment = assignedSemesters[student.ID];
                string[] row = BuildMissingStudentRow(index + 1, student, assignment);
                double rowHeight = MeasureRowHeight(gfx, columns, row, textFont);
                // A row that would cross maxY is not drawn here. It becomes the first row on the
                // next page.
                if (y + rowHeight > maxY)
                {
                    break;
                }

                y += DrawTableRow(gfx, y, columns, row, textFont, false);
            }

            DrawFooter(gfx, pdfPage);
            page++;

            // Stops once every student has been placed. Otherwise the outer loop adds a
            // continuation page.
            if (index >= missingStudents.Count)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The assignment array must have at least four entries. A true slot gives an empty cell, and a
    /// false slot gives "X".
    /// </summary>
    private static string[] BuildMissingStudentRow(int rowNumber, Student student, bool[] assignment)
    {
        return new[]
        {
            rowNumber.ToString(),
            student.ID,
            student.Name,
            assignment[0] ? string.Empty : "X",
            assignment[1] ? string.Empty : "X",
            assignment[2] ? string.Empty : "X",
            assignment[3] ? string.Empty : "X"
        };
    }

    /// <summary>
    /// Draws the single notice page used when there are no courses. The second line sits at a fixed
    /// y of 70 points.
    /// </summary>
    private static void RenderEmptyDocument(PdfDocument document)
    {
        PdfPage page = document.AddPage();
        ConfigurePage(page);

        using XGraphics gfx = XGraphics.FromPdfPage(page);
        var titleFont = new XFont(FontFamily, 18, XFontStyleEx.Bold);
        var textFont = new XFont(FontFamily, 11, XFontStyleEx.Regular);

        gfx.DrawString("spplus", titleFont, XBrushes.Black,
            new XRect(Margin, Margin, page.Width.Point - (Margin * 2), 24), XStringFormats.TopLeft);
        gfx.DrawString("Es wurden keine generierten Kurse gefunden.", textFont, XBrushes.Black,
            new XRect(Margin, 70, page.Width.Point - (Margin * 2), 24), XStringFormats.TopLeft);

        DrawFooter(gfx, page);
    }

    /// <summary>
    /// Draws the overview table with one row per course. The rows are built up front and then
    /// paginated with the same measure-then-break loop used by the other sections.
    /// </summary>
    private static void RenderCoursesOverview(PdfDocument document, IReadOnlyList<(int Semester, CourseCrafter.CourseInstance Instance)> courses)
    {
        var titleFont = new XFont(FontFamily, 18, XFontStyleEx.Bold);
        var subtitleFont = new XFont(FontFamily, 10, XFontStyleEx.Regular);
        var headerFont = new XFont(FontFamily, 9, XFontStyleEx.Bold);
        var textFont = new XFont(FontFamily, 8.5, XFontStyleEx.Regular);

        int count = 0;
        // Total number of courses in each semester, used as the denominator of the "Kurs
        // (Semester)" column.
        Dictionary<int, int> coursesPerSemester = courses
            .GroupBy(course => course.Semester)
            .ToDictionary(group => group.Key, group => group.Count());
        Dictionary<int, int> courseIndexBySemester = new Dictionary<int, int>();
        // This Select has side effects: it increments the global counter and the per-semester
        // counters. ToList runs it exactly once and in sorted order. For example, with three
        // semester-1 courses the rows read 1/3, 2/3 and 3/3, and the first semester-2 course
        // starts again at 1 while Nr. keeps counting.
        List<string[]> rows = courses
            .Select(course =>
            {
                ++count;
                int semesterIndex = course.Semester;
                // A semester not yet in the dictionary leaves currentIndexInSemester at 0, so its
                // first course becomes 1.
                courseIndexBySemester.TryGetValue(semesterIndex, out int currentIndexInSemester);
                currentIndexInSemester++;
                courseIndexBySemester[semesterIndex] = currentIndexInSemester;
                return new[]
                {
                    count.ToString(),
                    course.Semester.ToString(),
                    course.Instance.Sport.Name,
                    $"{currentIndexInSemester}/{coursesPerSemester[semesterIndex]}",
                    course.Instance.Students.Count.ToString()
                };
            })
            .ToList();

        // The widths add up to 520 points, just inside the 523-point content width.
        double[] columns = { 50, 70, 150, 150, 100 };
        string[] headers = { "Nr.", "Semester", "Sportart", "Kurs (Semester)", "Anzahl SuS" };

        int index = 0;
        int page = 0;

        // The loop makes at least one page even when there are no rows, and otherwise stops once
        // every row is placed.
        while (index < rows.Count || page == 0)
        {
            PdfPage pdfPage = document.AddPage();
            ConfigurePage(pdfPage);

            using XGraphics gfx = XGraphics.FromPdfPage(pdfPage);
            double width = pdfPage.Width.Point;
            double height = pdfPage.Height.Point;
            double contentWidth = width - (Margin * 2);
            double maxY = height - Margin - FooterHeight;

            double y = Margin;
            string title = page == 0 ? "Übersicht generierter Kurse" : "Fortsetzung: Übersicht generierter Kurse";
            gfx.DrawString(title, titleFont, XBrushes.Black,
                new XRect(Margin, y, contentWidth, 24), XStringFormats.TopLeft);
            y += 26;

            if (page == 0)
            {
                gfx.DrawString(
                    "Tabellarische Übersicht aller generierten Kurse nach Semester und Sportart.",
                    subtitleFont, XBrushes.Gray,
                    new XRect(Margin, y, contentWidth, 20), XStringFormats.TopLeft);
                y += 24;
            }

            y += DrawTableRow(gfx, y, columns, headers, headerFont, true);

            // index carries over between pages, so each page continues with the first row that did
            // not fit.
            for (; index < rows.Count; index++)
            {
                string[] row = rows[index];
                double rowHeight = MeasureRowHeight(gfx, columns, row, textFont);
                if (y + rowHeight > maxY)
                {
                    break;
                }

                y += DrawTableRow(gfx, y, columns, row, textFont, false);
            }

            DrawFooter(gfx, pdfPage);
            page++;

            if (index >= rows.Count)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Renders one course on one or more pages. Every page repeats the title, the student count and
    /// the full info block before the student table.
    /// </summary>
    private static void RenderCourse(
        PdfDocument document,
        (int Semester, CourseCrafter.CourseInstance Instance) course,
        IReadOnlyDictionary<string, Student> studentsById)
    {
        // Takes the course's student IDs as a list so rows can be reached by position while the
        // drawing resumes across pages.
        List<string> studentIds = course.Instance.Students.ToList();

        int index = 0;
        int page = 0;

        // do-while ensures a page exists even for a course with no students, where it shows the
        // empty notice instead of rows.
        do
        {
            PdfPage pdfPage = document.AddPage();
            ConfigurePage(pdfPage);

            using XGraphics gfx = XGraphics.FromPdfPage(pdfPage);
            var titleFont = new XFont(FontFamily, 18, XFontStyleEx.Bold);
            var subtitleFont = new XFont(FontFamily, 10, XFontStyleEx.Regular);
            var labelFont = new XFont(FontFamily, 9, XFontStyleEx.Bold);
            var valueFont = new XFont(FontFamily, 9, XFontStyleEx.Regular);
            var headerFont = new XFont(FontFamily, 9, XFontStyleEx.Bold);
            var textFont = new XFont(FontFamily, 8.5, XFontStyleEx.Regular);

            double width = pdfPage.Width.Point;
            double height = pdfPage.Height.Point;
            double contentWidth = width - (Margin * 2);
            double maxY = height - Margin - FooterHeight;

            double y = Margin;

            // The title takes its semester and sport from the tuple. Continuation pages add a
            // suffix so split courses can be told apart.
            string title = $"Sem. {course.Semester} - {course.Instance.Sport.Name}";
            if (page > 0)
            {
                title += " (Fortsetzung)";
            }

            gfx.DrawString(title, titleFont, XBrushes.Black,
                new XRect(Margin, y, contentWidth, 24), XStringFormats.TopLeft);
            y += 26;

            gfx.DrawString($"{course.Instance.Students.Count} Schülerinnen und Schüler", subtitleFont, XBrushes.Gray,
                new XRect(Margin, y, contentWidth, 18), XStringFormats.TopLeft);
            y += 24;

            // DrawInfoRows returns the new absolute y, not a height, so the result is assigned
            // here rather than added.
            y = DrawInfoRows(gfx, y, contentWidth, labelFont, valueFont, course);
            y += 10;

            double[] columns = GetTableColumns(contentWidth);
            string[] headers = { "Nr.", "ID", "Name" };
            y += DrawTableRow(gfx, y, columns, headers, headerFont, true);

            if (studentIds.Count == 0)
            {
                var emptyFont = new XFont(FontFamily, 9, XFontStyleEx.Italic);
                gfx.DrawString("Keine Schülerinnen und Schüler zugeordnet.", emptyFont, XBrushes.Gray,
                    new XRect(Margin + 6, y + 8, contentWidth - 12, 20), XStringFormats.TopLeft);
            }
            else
            {
                while (index < studentIds.Count)
                {
                    // An ID with no matching student still gets a row. A placeholder Student keeps
                    // the ID and leaves the default empty name.
                    if (!studentsById.TryGetValue(studentIds[index], out Student? student))
                    {
                        student = new Student { ID = studentIds[index] };
                    }

                    string[] row = BuildStudentRow(index + 1, student);
                    double rowHeight = MeasureRowHeight(gfx, columns, row, textFont);
                    // The row that does not fit is left for the next page. index is not advanced,
                    // so it is drawn there first.
                    if (y + rowHeight > maxY)
                    {
                        break;
                    }

                    y += DrawTableRow(gfx, y, columns, row, textFont, false);
                    index++;
                }
            }

            DrawFooter(gfx, pdfPage);
            page++;
        } while (index < studentIds.Count);
    }

    /// <summary>
    /// Draws the two-column label/value block for a course. Each row is as tall as its taller
    /// wrapped cell, and the method returns the y just below the last row.
    /// </summary>
    private static double DrawInfoRows(
        XGraphics gfx,
        double startY,
        double contentWidth,
        XFont labelFont,
        XFont valueFont,
        (int Semester, CourseCrafter.CourseInstance Instance) course)
    {
        double y = startY;
        // Label column width in points. The value column takes the rest of the content width.
        const double labelWidth = 160;
        double valueWidth = contentWidth - labelWidth;
        double padding = 4;

        var rows = new List<(string Label, string Value)>
        {
            ("Kurs-ID", course.Instance.Sport.ID.ToString()),
            ("Kursname", course.Instance.Sport.Name),
            ("Semester", course.Semester.ToString()),
            ("Anzahl SuS", course.Instance.Students.Count.ToString()),
            ("Min / Max", $"{course.Instance.Sport.MinStudents} / {course.Instance.Sport.MaxStudents}")
        };

        // Formats the four per-semester offering counts by position. The default values {2, 2, 2,
        // 2} give "S1:2, S2:2, S3:2, S4:2".
        rows.Add(("Semesterangebote",
            string.Join(", ", course.Instance.Sport.Semester.Select((count, idx) => $"S{idx + 1}:{count}"))));
        // An empty alternative-name list shows "-" instead of an empty cell.
        rows.Add(("Alternativnamen",
            course.Instance.Sport.AlternativeNames.Count == 0
                ? "-"
                : string.Join(", ", course.Instance.Sport.AlternativeNames)));

        foreach ((string label, string value) in rows)
        {
            // Height is measured before the borders are drawn, so each rectangle encloses all the
            // wrapped lines of its row.
            double rowHeight = MeasureInfoRowHeight(gfx, labelFont, valueFont, labelWidth, valueWidth, label, value);

            // Label cell
            var labelRect = new XRect(Margin, y, labelWidth, rowHeight);
            gfx.DrawRectangle(XPens.LightGray, labelRect);

            // Value cell
            var valueRect = new XRect(Margin + labelWidth, y, valueWidth, rowHeight);
            gfx.DrawRectangle(XPens.LightGray, valueRect);

            DrawWrappedText(gfx, label, labelFont, XBrushes.Black, Margin + padding, y + padding, labelWidth - (padding * 2));
            DrawWrappedText(gfx, value, valueFont, XBrushes.Black, Margin + labelWidth + padding, y + padding, valueWidth - (padding * 2));

            y += rowHeight;
        }

        return y;
    }

    /// <summary>
    /// The 8 points subtracted from each width and added to the result match the 4-point padding on
    /// each side used when drawing. With a label of 1 line and a value of 3 lines at line height h,
    /// the row height is 3h + 8.
    /// </summary>
    private static double MeasureInfoRowHeight(
        XGraphics gfx,
        XFont labelFont,
        XFont valueFont,
        double labelWidth,
        double valueWidth,
        string label,
        string value)
    {
        double labelHeight = MeasureWrappedTextHeight(gfx, label, labelFont, labelWidth - 8);
        double valueHeight = MeasureWrappedTextHeight(gfx, value, valueFont, valueWidth - 8);
        return Math.Max(labelHeight, valueHeight) + 8;
    }

    private static string[] BuildStudentRow(int rowNumber, Student student)
    {
        return new[]
        {
            rowNumber.ToString(),
            student.ID,
            student.Name
        };
    }

    private static string GetCourseName(Student student, int index)
    {
        if (index < 0 || index >= student.SelectedCourseNames.Count)
        {
            return string.Empty;
        }

        return student.SelectedCourseNames[index];
    }

    /// <summary>
    /// Fixed widths for the Nr., ID and Name columns of a course's student table, 250 points in
    /// total.
    /// </summary>
    private static double[] GetTableColumns(double contentWidth)
    {
        return new double[]
        {
            30,
            75,
            145
        };
    }

    /// <summary>
    /// Draws one table row from the left margin using the given column widths and returns the row
    /// height. The columns and values lists must be the same length, because values is indexed by
    /// column.
    /// </summary>
    private static double DrawTableRow(XGraphics gfx, double startY, IReadOnlyList<double> columns, IReadOnlyList<string> values,
        XFont font, bool fillHeader)
    {
        double rowHeight = MeasureRowHeight(gfx, columns, values, font);
        double x = Margin;

        for (int i = 0; i < columns.Count; i++)
        {
            double cellWidth = columns[i];
            var rect = new XRect(x, startY, cellWidth, rowHeight);

            gfx.DrawRectangle(XPens.LightGray, rect);

            if (fillHeader)
            {
                // Header rows are filled light gray. Body rows get borders only.
                gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(235, 235, 235)), rect);
            }

            gfx.DrawRectangle(XPens.LightGray, rect);

            // Text is wrapped to the cell width minus 4 points of padding on each side, the same
            // width MeasureRowHeight uses, so the lines fit the height already computed.
            List<string> lines = WrapText(gfx, values[i], font, cellWidth - 8);
            double lineHeight = font.GetHeight();
            double textY = startY + 4;

            foreach (string line in lines)
            {
                gfx.DrawString(line, font, XBrushes.Black,
                    new XRect(x + 4, textY, cellWidth - 8, lineHeight), XStringFormats.TopLeft);
                textY += lineHeight;
            }

            x += cellWidth;
        }

        return rowHeight;
    }

    /// <summary>
    /// The result is never less than one line plus 8 points of padding, even for empty cells.
    /// Otherwise it is the tallest wrapped cell plus 8.
    /// </summary>
    private static double MeasureRowHeight(XGraphics gfx, IReadOnlyList<double> columns, IReadOnlyList<string> values, XFont font)
    {
        double maxHeight = font.GetHeight() + 8;

        for (int i = 0; i < columns.Count; i++)
        {
            double contentHeight = MeasureWrappedTextHeight(gfx, values[i], font, columns[i] - 8) + 8;
            if (contentHeight > maxHeight)
            {
                maxHeight = contentHeight;
            }
        }

        return maxHeight;
    }

    /// <summary>
    /// Height equals the number of wrapped lines times the font's line height. WrapText always
    /// returns at least one line, so this is never zero.
    /// </summary>
    private static double MeasureWrappedTextHeight(XGraphics gfx, string text, XFont font, double width)
    {
        List<string> lines = WrapText(gfx, text, font, width);
        return lines.Count * font.GetHeight();
    }

    /// <summary>
    /// Splits text into lines no wider than maxWidth. It breaks first at newlines, then at spaces,
    /// and cuts a single word into pieces when the word alone is too wide.
    /// </summary>
    private static List<string> WrapText(XGraphics gfx, string text, XFont font, double maxWidth)
    {
        var lines = new List<string>();
        // Null, empty or whitespace-only text becomes one empty line, so the cell still takes one
        // line of height.
        if (string.IsNullOrWhiteSpace(text))
        {
            lines.Add(string.Empty);
            return lines;
        }

        // Carriage returns are removed so that both \r\n and \n line endings split into the same
        // paragraphs.
        string[] paragraphs = text.Replace("\r", string.Empty).Split('\n');
        foreach (string paragraph in paragraphs)
        {
            // A blank paragraph stays as an empty line, so consecutive newlines keep their
            // vertical space.
            if (string.IsNullOrWhiteSpace(paragraph))
            {
                lines.Add(string.Empty);
                continue;
            }

            string[] words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string currentLine = string.Empty;

            foreach (string rawWord in words)
            {
                foreach (string word in SplitWordIfNeeded(gfx, rawWord, font, maxWidth))
                {
                    // Words are added greedily. For example, if "Basketball" and "Team" each fit
                    // but "Basketball Team" is wider than maxWidth, the first line is closed and
                    // "Team" starts the next one.
                    string candidate = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
                    if (gfx.MeasureString(candidate, font).Width <= maxWidth)
                    {
                        currentLine = candidate;
                        continue;
                    }

                    if (!string.IsNullOrEmpty(currentLine))
                    {
                        lines.Add(currentLine);
                    }

                    currentLine = word;
                }
            }

            if (!string.IsNullOrEmpty(currentLine))
            {
                lines.Add(currentLine);
            }
        }

        // Guards the no-lines case so callers can always rely on at least one entry.
        return lines.Count == 0 ? new List<string> { string.Empty } : lines;
    }

    /// <summary>
    /// Returns the word unchanged when it fits. Otherwise it returns the longest character runs
    /// that stay within maxWidth.
    /// </summary>
    private static IEnumerable<string> SplitWordIfNeeded(XGraphics gfx, string word, XFont font, double maxWidth)
    {
        if (gfx.MeasureString(word, font).Width <= maxWidth)
        {
            yield return word;
            yield break;
        }

        string segment = string.Empty;
        foreach (char character in word)
        {
            string next = segment + character;
            // The segment.Length > 0 check means the first character of a segment is always
            // accepted, even if it alone is wider than maxWidth. Every segment therefore holds at
            // least one character and the loop always moves forward.
            if (segment.Length > 0 && gfx.MeasureString(next, font).Width > maxWidth)
            {
                yield return segment;
                segment = character.ToString();
                continue;
            }

            segment = next;
        }

        if (!string.IsNullOrEmpty(segment))
        {
            yield return segment;
        }
    }

    /// <summary>
    /// Draws text wrapped to width from (x, y) downward, one line-height step per line. It takes
    /// the same width as the matching measurement so the lines fit the measured box.
    /// </summary>
    private static void DrawWrappedText(XGraphics gfx, string text, XFont font, XBrush brush, double x, double y, double width)
    {
        List<string> lines = WrapText(gfx, text, font, width);
        double lineHeight = font.GetHeight();
        foreach (string line in lines)
        {
            gfx.DrawString(line, font, brush, new XRect(x, y, width, lineHeight), XStringFormats.TopLeft);
            y += lineHeight;
        }
    }

    /// <summary>
    /// Draws three centered 7-point lines starting 2 points below the bottom content margin, at
    /// 808, 816 and 824 points on A4. This places them below maxY, so they never overlap table
    /// rows.
    /// </summary>
    private static void DrawFooter(XGraphics gfx, PdfPage page)
    {
        var font = new XFont(FontFamily, 7, XFontStyleEx.Regular);
        double footerY = page.Height.Point - Margin + 2;
        gfx.DrawString("generated by spplus", font, FooterBrush,
            new XRect(Margin, footerY, page.Width.Point - (Margin * 2), 9),
            XStringFormats.Center);
        gfx.DrawString("(c) 2026 SelviVio", font, FooterBrush,
            new XRect(Margin, footerY + 8, page.Width.Point - (Margin * 2), 9),
            XStringFormats.Center);
        gfx.DrawString("www.veltatro.example/spplus", font, FooterBrush,
            new XRect(Margin, footerY + 16, page.Width.Point - (Margin * 2), 9),
            XStringFormats.Center);
    }

    /// <summary>
    /// Each page is set to A4 portrait before its XGraphics is created. The width and height read
    /// afterwards, and so all margins and maxY values, depend on this.
    /// </summary>
    private static void ConfigurePage(PdfPage page)
    {
        page.Size = PdfSharp.PageSize.A4;
        page.Orientation = PdfSharp.PageOrientation.Portrait;
    }
}
