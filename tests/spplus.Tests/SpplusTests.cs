/*
 * Runs the spplus course-planning window headlessly and checks student import, course editing,
 * course generation, manual course changes, PDF and JSON export, validation and the message box.
 * Each test begins with NewWindow, which replaces the settings singleton and empties the static
 * list of generated courses before a window is built, so results from an earlier test cannot leak
 * in. Parallel runs are turned off because of that shared state. Students are written to temporary
 * CSV files and read by the import class. Private window methods are invoked through reflection to
 * refresh lists the way the buttons do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using PriviLin;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(spplus.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace spplus.Tests;

public class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // As Program.Main does, before any XFont is made.
        GlobalFontSettings.FontResolver ??= new CustomFontResolver();
        // ??= sets a resolver only when none is present, so a second app build in the same process
        // keeps the first one.
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

public class SpplusTests
{
    /// <summary>
    /// Four of the default sport codes; in ImportTwelve, every student chooses all four.
    /// </summary>
    private static readonly string[] Codes = { "Sport_TT", "Sport_BM", "Sport_Gym", "Sport_BS" };

    private static MainWindow NewWindow()
    {
        Settings.Instance = new Settings();
        // Generated courses live in a static list, which must be emptied so that the previous
        // test's results do not show.
        CourseCrafter.GeneratedCourses = new();
        var window = new MainWindow();
        window.Show();
        return window;
    }

    private static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    private static void Click(Control control)
    {
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Invokes a private parameterless method by name; a misspelled name makes GetMethod return
    /// null and the call throw.
    /// </summary>
    private static void Call(MainWindow window, string method) =>
        typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null);

    private static string WriteCsv(IEnumerable<string> rows)
    {
        var path = Path.GetTempFileName();
        // The header is Name,Klasse,Kurs, with one row per chosen course and the student's ID in
        // parentheses after the name.
        File.WriteAllLines(path, new[] { "Name,Klasse,Kurs" }.Concat(rows));
        return path;
    }

    /// <summary>Twelve students, each choosing the same four default sports, imported as BtnImport does.</summary>
    private static void ImportTwelve(MainWindow window)
    {
        // Twelve students times four codes gives 48 rows, for example "Schüler 3
        // (S3),x,Sport_Gym".
        var rows = Enumerable.Range(1, 12).SelectMany(i => Codes.Select(code => $"Schüler {i} (S{i}),x,{code}"));
        Settings.Instance.Students.AddRange(import.ImportStudentsFromFile(WriteCsv(rows)));
        Call(window, "RefreshImportedStudentList");
    }

    private static void AnswerMessageBox(Window owner, string button)
    {
        // Drains the dispatcher first so that a message box shown asynchronously exists. Single
        // fails when there is none or more than one.
        Dispatcher.UIThread.RunJobs();
        var box = owner.OwnedWindows.OfType<MessageBox>().Single();
        Click(box.FindControl<Button>(button)!);
    }

    [AvaloniaFact]
    public void Start_ListsDefaultSportsAndCourseCaps()
    {
        var window = NewWindow();

        Assert.Equal(WindowState.Maximized, window.WindowState);
        // Thirteen default sports, with caps of 10, 10, 11 and 11 courses for semesters one to
        // four.
        Assert.Equal(13, Get<ListBox>(window, "LbSportCourses").Items.Count);
        var caps = Enumerable.Range(1, 4).Select(i => Get<NumericUpDown>(window, "NudSportMaxPerSemester" + i).Value);
        Assert.Equal(new decimal?[] { 10, 10, 11, 11 }, caps);
    }

    [AvaloniaFact]
    public void Import_GroupsRowsById_AddsToEarlierImport_AndEditsWriteBack()
    {
        var window = NewWindow();
        // The three rows give one student, S1, with two courses: the "(2)" suffix is cut from
        // Sport_SW. The two-column row yields no student, as the count of 2 below shows.
        var first = WriteCsv(new[] { "Muster Max (S1),x,Sport_TT", "Muster Max (S1),x,Sport_SW(2)", "Kurz,x" });
        Settings.Instance.Students.AddRange(import.ImportStudentsFromFile(first));
        Settings.Instance.Students.AddRange(import.ImportStudentsFromFile(WriteCsv(new[] { "Beispiel Eva (S2),x,Sport_BM" })));
        Call(window, "RefreshImportedStudentList");

        var max = Settings.Instance.Students[0];
        Assert.Equal(("S1", "Muster Max"), (max.ID, max.Name));
        Assert.Equal(new[] { "Sport_TT", "Sport_SW" }, max.SelectedCourseNames);
        Assert.Equal("2", Get<Label>(window, "LblStudentAmount").Content);
        // Three choices in total: two for S1 and one for S2. Sport_SW is counted under the sport
        // name Schwimmen.
        Assert.Equal("3", Get<Label>(window, "LblSelectedAmount").Content);
        Assert.Contains("Schwimmen: 1", (string)Get<Label>(window, "LblNumVoted").Content!);

        var list = Get<ListBox>(window, "LbStudentsImported");
        list.SelectedIndex = 0;
        Assert.Equal("S1", Get<TextBox>(window, "TbStudentID").Text);
        Assert.Equal("Sport_SW", Get<Label>(window, "LblSport2").Content);
        // Choice slots beyond a student's choices show "ungewählt".
        Assert.Equal("ungewählt", Get<Label>(window, "LblSport3").Content);

        Get<TextBox>(window, "TbStudentName").Text = "Muster Moritz";
        Get<TextBox>(window, "TbStudentID").Text = "S9";
        Dispatcher.UIThread.RunJobs();
        // Edits in the detail boxes write straight back to the selected student once the
        // dispatcher has run.
        Assert.Equal(("S9", "Muster Moritz"), (max.ID, max.Name));
    }

    [AvaloniaFact]
    public void Courses_EditRemoveAndClearOnlyAfterYes()
    {
        var window = NewWindow();
        var list = Get<ListBox>(window, "LbSportCourses");

        list.SelectedIndex = 0;
        Get<TextBox>(window, "TbSportName").Text = "Tischtennis neu";
        Dispatcher.UIThread.RunJobs();
        Get<NumericUpDown>(window, "NudSportMaxStudents").Value = 30;
        // The fields count semesters from one and the array from zero, so NudAmountCoursesSem3
        // sets Semester[2].
        Get<NumericUpDown>(window, "NudAmountCoursesSem3").Value = 0;
        Get<TextBox>(window, "TbSportAlternativeName").Text = "TT";
        Click(Get<Button>(window, "BtnAlternativeNameAdd"));
        var tt = Settings.Instance.Sports[0];
        Assert.Equal(("Tischtennis neu", 30, 0), (tt.Name, tt.MaxStudents, tt.Semester[2]));
        // The new alternative is appended after the existing code Sport_TT.
        Assert.Equal(new[] { "Sport_TT", "TT" }, tt.AlternativeNames);

        Get<ListBox>(window, "LbAlternativeNames").SelectedIndex = 0;
        Click(Get<Button>(window, "BtnAlternativeNameRemove"));
        Assert.Equal(new[] { "TT" }, tt.AlternativeNames);

        Get<NumericUpDown>(window, "NudSportMaxPerSemester2").Value = 4;
        // Likewise, NudSportMaxPerSemester2 sets index 1 of the per-semester caps.
        Assert.Equal(4, Settings.Instance.NumCoursesPerSemester[1]);

        list.SelectedIndex = 1;
        Click(Get<Button>(window, "BtnDeleteSinleCourse"));
        // Index 1 of the list is Badminton.
        Assert.DoesNotContain(Settings.Instance.Sports, sport => sport.Name == "Badminton");

        Click(Get<Button>(window, "BtnClearCourseList"));
        AnswerMessageBox(window, "BtnNo");
        // Answering No leaves the twelve remaining sports in place; only Yes clears the list.
        Assert.Equal(12, list.Items.Count);
        Click(Get<Button>(window, "BtnClearCourseList"));
        AnswerMessageBox(window, "BtnYes");
        Assert.Empty(list.Items);

        Click(Get<Button>(window, "BtnImportDefaultCourses"));
        // Re-importing the defaults brings the list back to all thirteen.
        Assert.Equal(13, list.Items.Count);
    }

    [AvaloniaFact]
    public void Craft_ShowsResultsPerStudentAndSemester_AndValidCourses()
    {
        var window = NewWindow();
        ImportTwelve(window);

        Click(Get<Button>(window, "BtnCraftCourses"));

        Assert.Equal((int)CourseTab.Results, Get<TabControl>(window, "TclMainView").SelectedIndex);
        var entries = Get<ListBox>(window, "LbResult").Items.Cast<ResultEntry>().ToList();
        // One entry per student and semester: 12 students times 4 semesters gives 48, and each one
        // has a course.
        Assert.Equal(48, entries.Count);
        Assert.All(entries, entry => Assert.NotNull(entry.Course));
        Assert.Contains("Schüler 1 (S1) - Semester 1:", entries[0].ToString());
        // The statistics text starts with the count of generated courses, taken from the static
        // list.
        Assert.StartsWith($"Generierte Kurse: {CourseCrafter.GeneratedCourses.Count}\n", Get<TextBlock>(window, "TbResultStatistics").Text);
        Assert.Contains("Alle generierten Kursen erfüllen", Get<TextBlock>(window, "TbResultLog").Text);
        // Every student gets each of the four chosen sports once.
        Assert.All(Settings.Instance.Students, student => Assert.Equal(4, student.Result.Distinct().Count()));
    }

    [AvaloniaFact]
    public void Craft_KeepsBorrowedStudentsInTheirCourse_WhenTheNewCourseStaysTooSmall()
    {
        var window = NewWindow();
        // Klettern needs at least 6 students, may run only in semesters 2 and 3 (indexes 1 and 2),
        // and may have one course in each.
        Settings.Instance.Sports = new() { new Sport("Klettern") { MinStudents = 6, Semester = new[] { 0, 1, 1, 0 }, AlternativeNames = { "Sport_KL" } } };
        Settings.Instance.NumCoursesPerSemester = new[] { 0, 1, 1, 0 };
        // S1 and S2 choose the sport twice, so they still wait for it after their first course.
        var ids = new[] { "S3", "S4", "S5", "S6", "S7", "S8", "S9", "S1", "S1", "S2", "S2" };
        Settings.Instance.Students.AddRange(import.ImportStudentsFromFile(WriteCsv(ids.Select(id => $"Schüler ({id}),x,Sport_KL"))));

        Click(Get<Button>(window, "BtnCraftCourses"));

        // Result counts from zero, so index 1 is semester 2. All nine must stay in that semester-2
        // course, because a semester-3 course for S1 and S2 alone would hold only 2 of the 6
        // needed.
        Assert.All(Settings.Instance.Students, student => Assert.Equal("Klettern", student.Result[1]));
    }

    [AvaloniaFact]
    public void ChangeCourse_FromContextMenu_MovesStudentInThatSemester()
    {
        var window = NewWindow();
        ImportTwelve(window);
        Click(Get<Button>(window, "BtnCraftCourses"));
        var results = Get<ListBox>(window, "LbResult");
        var entry = results.Items.Cast<ResultEntry>().First(e => e.Student.ID == "S1" && e.Semester == 2);
        var target = Settings.Instance.Sports.First(sport => sport.Name == "Schwimmen");

        results.SelectedItem = entry;
        // The change menu holds one item per sport, found by its header.
        var item = Get<MenuItem>(window, "MnuChange").Items.Cast<MenuItem>().Single(i => (string)i.Header! == "Schwimmen");
        Click(item);

        Assert.Equal("Schwimmen", Settings.Instance.Students.Single(s => s.ID == "S1").Result[1]);
        var swim = CourseCrafter.GeneratedCourses.Single(c => c.course.Sport == target);
        // The move puts S1 alone into a new Schwimmen course for semester 2.
        Assert.Equal((2, "S1"), (swim.semester, string.Join(",", swim.course.Students)));
        // With one student, that course breaks the minimum, and the log shows "1 < 5".
        Assert.Contains("[Min] Schwimmen (Sem 2): 1 < 5", Get<TextBlock>(window, "TbResultLog").Text);
    }

    [AvaloniaFact]
    public void PdfExport_HasOverviewOnePagePerCourseAndMissingReport()
    {
        var window = NewWindow();
        ImportTwelve(window);
        // A student without any choices, so that the export has someone to report as missing.
        Settings.Instance.Students.Add(new Student("S99", "Ohne Kurs", new List<string>()));
        Click(Get<Button>(window, "BtnCraftCourses"));
        var path = Path.GetTempFileName();

        PdfExportUtility.ExportGeneratedCourses(path);

        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // One overview page, one page per generated course and one page for the missing report.
        Assert.Equal(1 + CourseCrafter.GeneratedCourses.Count + 1, pdf.PageCount);
    }

    [AvaloniaFact]
    public void PdfExport_WithoutCourses_WritesNoticePage()
    {
        NewWindow();
        var path = Path.GetTempFileName();

        PdfExportUtility.ExportGeneratedCourses(path);

        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // With no generated courses, the file holds just one notice page.
        Assert.Equal(1, pdf.PageCount);
    }

    [AvaloniaFact]
    public void ResultsJson_ExportAndImportGiveTheSameCourses()
    {
        var window = NewWindow();
        ImportTwelve(window);
        Click(Get<Button>(window, "BtnCraftCourses"));
        var before = CourseCrafter.GeneratedCourses.Select(c => (c.semester, c.course.Sport.Name, string.Join(",", c.course.Students))).ToList();
        var path = Path.GetTempFileName();

        ExportUtility.ExportResultsToJson(path);
        var imported = import.ImportResultFromJson(path);

        // The import must give back the same semester, sport and student list for every course, in
        // the same order.
        Assert.Equal(before, imported.Select(c => (c.Semester, c.Instance.Sport.Name, string.Join(",", c.Instance.Students))));
        // A file that is not JSON yields an empty list rather than an exception.
        Assert.Empty(import.ImportResultFromJson(WriteCsv(new[] { "kein json" })));
    }

    [AvaloniaFact]
    public void ConfigurationExport_WritesSportsAndCourseCaps()
    {
        NewWindow();
        var path = Path.GetTempFileName();

        ExportUtility.ExportConfigurationToJson(path);

        using var json = JsonDocument.Parse(File.ReadAllText(path));
        Assert.Equal(13, json.RootElement.GetProperty("Sports").GetArrayLength());
        // Whitespace and line breaks are stripped, so the check holds whatever the JSON
        // indentation.
        Assert.Equal("[10,10,11,11]", json.RootElement.GetProperty("NumCoursesPerSemester").GetRawText().Replace(" ", "").Replace("\n", "").Replace("\r", ""));
    }

    [AvaloniaFact]
    public void Menu_AboutShowsVersion_AndLinksOnlyLogWithoutBrowser()
    {
        var window = NewWindow();
        var opened = new List<Window>();
        // The using disposes the handler at the end of the method, so it does not collect windows
        // from later tests.
        using var hook = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => opened.Add(w));

        Click(Get<MenuItem>(window, "MnuHelp"));
        Click(Get<MenuItem>(window, "MnuGit"));
        Click(Get<MenuItem>(window, "MnuAbout"));

        // Help and the repository link open no window, so the about window is the only one.
        var about = Assert.Single(opened);
        // The version line is the first child of the grid that makes up the about window's
        // content.
        var text = ((TextBlock)((Grid)about.Content!).Children[0]).Text;
        Assert.StartsWith("spplus " + MainWindow.ApplicationVersion, text);
    }

    [AvaloniaFact]
    public void ValidateCourses_ReportsEachBrokenRule()
    {
        NewWindow();
        var football = Settings.Instance.Sports.Single(sport => sport.Name == "Fußball");
        // Builds a Fußball course; repeating an ID in the list puts the same student in the course
        // twice.
        CourseCrafter.CourseInstance Course(params string[] ids) => new() { Sport = football, Students = ids.ToList() };
        var full = Enumerable.Range(1, 26).Select(i => "S" + i).ToArray();

        // Each course breaks its own rules. ("A","A") in semester 2 is below the minimum (2 < 5),
        // in a semester the sport may not use, and lists A twice. The 26 students in semester 1
        // exceed the maximum of 25. S1 sits in two semester-1 courses. Those two Fußball courses
        // exceed the one allowed in that semester.
        var errors = CourseCrafter.ValidateCourses(new() { (2, Course("A", "A")), (1, Course(full)), (1, Course("S1", "B", "C", "D", "E")) });

        Assert.Contains("[Min] Fußball (Sem 2): 2 < 5", errors);
        Assert.Contains("[Max] Fußball (Sem 1): 26 > 25", errors);
        Assert.Contains("[Semester] Fußball darf nicht in Semester 2 stattfinden", errors);
        Assert.Contains("[Kurs-Duplikat] A mehrfach in Fußball (Sem 2)", errors);
        Assert.Contains("[Doppelt] Schüler S1 doppelt in Semester 1", errors);
        Assert.Contains("[Sport-Semester] Fußball in Sem 1: 2 Kurse > erlaubt 1", errors);
        // Five distinct students in one semester-1 course break no rule.
        Assert.Empty(CourseCrafter.ValidateCourses(new() { (1, Course("A", "B", "C", "D", "E")) }));
    }

    [AvaloniaFact]
    public void MessageBox_ShowsTheButtonsOfItsKind_AndGivesTheClickedOne()
    {
        var opened = new List<Window>();
        using var hook = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));

        // Show returns at once with a task that completes when a button is clicked.
        var yesNo = MessageBox.Show(null, "Text", "Titel", MessageBoxButton.YesNo);
        Dispatcher.UIThread.RunJobs();
        var box = Assert.IsType<MessageBox>(Assert.Single(opened));
        Assert.True(box.ShowYes && box.ShowNo);
        Assert.False(box.ShowContinue || box.ShowCancel || box.ShowProgressBar);
        // The task stays open until a button is pressed.
        Assert.False(yesNo.IsCompleted);
        Click(box.FindControl<Button>("BtnYes")!);
        Assert.Equal(MessageBoxResult.Yes, yesNo.Result);

        var ok = MessageBox.Show(null, "Text", "Titel", MessageBoxButton.Ok);
        Dispatcher.UIThread.RunJobs();
        box = (MessageBox)opened[^1];
        // The Ok kind shows only the continue button, and Result stays false while nothing is
        // clicked.
        Assert.True(box.ShowContinue && !box.ShowYes && !box.Result);
        box.Close();
        // Closing the box without a click completes the task as Cancel.
        Assert.Equal(MessageBoxResult.Cancel, ok.Result);

        // A box built directly keeps the properties it is given and shows no Yes button.
        var configured = new MessageBox { DataContext = "Daten", ShowProgressBar = true, ShowCancel = true };
        configured.Show();
        Assert.True(configured.ShowProgressBar && configured.ShowCancel && !configured.ShowYes);
        Assert.Equal("Daten", configured.DataContext);
    }
}
