/*
 * Main window code-behind for a course planner: it assigns students to sport courses per semester
 * and handles menu and import actions. The constructor loads settings first and then fills the
 * views and the four per-semester spinners. A context-menu entry moves the selected student into a
 * course of another sport. That edits the shared CourseCrafter.GeneratedCourses list in place, can
 * offer to rebalance the sport the student left, and then reloads and redraws the result view.
 * Other handlers export settings, open help links, show an about window and append students
 * imported from a CSV file.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace spplus;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static handle to the window, set in the constructor once settings are loaded.
    /// </summary>
    public static MainWindow Instance { get; set; }
    public MainWindow()
    {
        InitializeComponent();

        // Settings must be imported before Instance is set and before any list is refreshed,
        // because those read Settings.Instance.
        Settings.ImportInitial();
        Instance = this;
        RefreshCoursesList();
        // Any exception while reading the four per-semester counts is swallowed, so spinners
        // assigned before the failure keep their new values and the rest keep their previous ones.
        try
        {
            NudSportMaxPerSemester1.Value = Settings.Instance.NumCoursesPerSemester[0];
            NudSportMaxPerSemester2.Value = Settings.Instance.NumCoursesPerSemester[1];
            NudSportMaxPerSemester3.Value = Settings.Instance.NumCoursesPerSemester[2];
            NudSportMaxPerSemester4.Value = Settings.Instance.NumCoursesPerSemester[3];
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Rebuilds the change submenu with one entry per configured sport; each click handler captures
    /// its own sport from the loop.
    /// </summary>
    private void RegenerateContextMenu()
    {
        MnuChange.Items.Clear();

        foreach (var sport in Settings.Instance.Sports)
        {
            MenuItem item = new MenuItem();
            item.Header = sport.Name;
            item.Click += (_, _) => ChangeStudentCourse(sport);

            MnuChange.Items.Add(item);
        }
    }

    /// <summary>
    /// Moves the student of the selected result row into a course of the chosen sport. The views
    /// and menu are redrawn only when something actually changed. Errors go to the console so they
    /// do not escape this async void handler.
    /// </summary>
    private async void ChangeStudentCourse(Sport targetSport)
    {
        if (LbResult.SelectedItem is not ResultEntry selectedResult)
            return;

        try
        {
            Student student = selectedResult.Student;
            int semester = selectedResult.Semester;

            bool changed = await ApplyStudentCourseChange(student, semester, targetSport);
            if (!changed)
                return;

            CourseCrafter.ReloadResult();
            RefreshResultView();
            RegenerateContextMenu();
        }
        catch(Exception ex)
        {
            Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
        }
    }

    /// <summary>
    /// Reassigns one student within a single semester and returns whether the course list was
    /// modified. Semesters outside 1 to 4, the range of the four spinners, are rejected at once.
    /// </summary>
    private async Task<bool> ApplyStudentCourseChange(Student student, int semester, Sport targetSport)
    {
        if (semester < 1 || semester > 4)
            return false;

        List<(int semester, CourseCrafter.CourseInstance course)> semesterCourses = CourseCrafter.GeneratedCourses
            .Where(course => course.semester == semester)
            .ToList();

        List<(int semester, CourseCrafter.CourseInstance course)> currentCourses = semesterCourses
            .Where(course => course.course.Students.Contains(student.ID))
            .ToList();

        // The student's previous sport is read before any removal, so it can later be checked for
        // imbalance.
        string oldSportName = currentCourses
            .Select(courseEntry => courseEntry.course.Sport.Name)
            .FirstOrDefault();

        List<(int semester, CourseCrafter.CourseInstance course)> candidateCourses = semesterCourses
            .Where(course => course.course.Sport.Name == targetSport.Name)
            .ToList();

        // Prefers the emptiest course of the target sport that does not already hold the student
        // and is below MaxStudents.
        CourseCrafter.CourseInstance targetCourse = candidateCourses
            .Where(course => !course.course.Students.Contains(student.ID))
            .Where(course => course.course.Students.Count < course.course.Sport.MaxStudents)
            .OrderBy(course => course.course.Students.Count)
            .Select(course => course.course)
            .FirstOrDefault();

        if (targetCourse == null && candidateCourses.Any())
        {
            // Fallback: if there is no free course, still put the student into the smallest matching course.
            targetCourse = candidateCourses
                .OrderBy(course => course.course.Students.Count)
                .Select(course => course.course)
                .FirstOrDefault();
        }

        bool changed = false;

        // Remove the student from other courses in the same semester.
        foreach (var currentCourse in currentCourses)
        {
            // Drops the student from every course of this semester except the chosen target.
            if (targetCourse == null || currentCourse.course != targetCourse)
            {
                if (currentCourse.course.Students.Remove(student.ID))
                    changed = true;
            }
        }

        // Remove empty courses in the same semester to keep the generated course list clean.
        int removedCourseCount = CourseCrafter.GeneratedCourses.RemoveAll(course => course.semester == semester
            && course.course.Students.Count == 0
            && course.course != targetCourse);

        if (removedCourseCount > 0)
            changed = true;

        // No course of the target sport exists in this semester, so a new one is created holding
        // only this student.
        if (targetCourse == null)
        {
            // Create a new course instance when no course of the target sport exists in this semester.
            CourseCrafter.CourseInstance newCourse = new CourseCrafter.CourseInstance
            {
                Sport = targetSport,
                Students = new List<string> { student.ID }
            };

            CourseCrafter.GeneratedCourses.Add((semester, newCourse));
            changed = true;
        }
        else if (!targetCourse.Students.Contains(student.ID))
        {
            targetCourse.Students.Add(student.ID);
            changed = true;
        }

        if (changed)
        {
            // Rebalancing is offered only when the student had a previous course and that sport is
            // now uneven; the user decides in a yes/no dialog.
            if (!string.IsNullOrEmpty(oldSportName) && IsRebalanceNeededForSportSemester(oldSportName, semester))
            {
                MessageBoxResult rebalanceResult = await MessageBox.Show(this,
                    $"Der Kursplan für {oldSportName} im {semester}. Semester ist nach der Änderung unausgeglichen. Soll die alte Sportart umverteilt werden?",
                    "Umverteilung der alten Sportart",
                    MessageBoxButton.YesNo);

                if (rebalanceResult == MessageBoxResult.Yes)
                {
                    BalanceSportSemester(oldSportName, semester);
                }
            }
        }

        return changed;
    }


    /// <summary>
    /// Uses the same three stop tests as BalanceSportSemester, so it is true exactly when at least
    /// one move would happen. For example, courses with 2 and 5 students: the gap of 3 exceeds 1,
    /// the larger course still meets the minimum after losing one, and the smaller is below
    /// MaxStudents, so this returns true.
    /// </summary>
    private bool IsRebalanceNeededForSportSemester(string sportName, int semester)
    {
        List<(int semester, CourseCrafter.CourseInstance course)> affectedCourses = CourseCrafter.GeneratedCourses
            .Where(course => course.semester == semester
                && course.course.Sport.Name == sportName)
            .ToList();

        if (affectedCourses.Count <= 1)
            return false;

        List<(int semester, CourseCrafter.CourseInstance course)> sorted = affectedCourses
            .OrderBy(course => course.course.Students.Count)
            .ToList();

        int minStudents = sorted.First().course.Students.Count;
        int maxStudents = sorted.Last().course.Students.Count;

        if (maxStudents - minStudents <= 1)
            return false;

        if (sorted.Last().course.Students.Count - 1 < GetEffectiveMinStudents(sorted.Last().course.Sport, semester))
            return false;

        if (sorted.First().course.Students.Count >= sorted.First().course.Sport.MaxStudents)
            return false;

        return true;
    }

    /// <summary>
    /// Repeatedly moves the last-listed student of the largest course to the smallest one and
    /// re-sorts after each move. It stops when the gap is at most 1, when the largest course would
    /// fall below the effective minimum, or when the smallest is full. For example, 2 and 6
    /// students become 3 and 5, then 4 and 4, and the loop ends.
    /// </summary>
    private void BalanceSportSemester(string sportName, int semester)
    {
        bool changed;

        do
        {
            changed = false;

            List<(int semester, CourseCrafter.CourseInstance course)> affectedCourses = CourseCrafter.GeneratedCourses
                .Where(course => course.semester == semester
                    && course.course.Sport.Name == sportName)
                .OrderBy(course => course.course.Students.Count)
                .ToList();

            if (affectedCourses.Count <= 1)
                break;

            var minCourse = affectedCourses.First();
            var maxCourse = affectedCourses.Last();

            if (maxCourse.course.Students.Count <= minCourse.course.Students.Count + 1)
                break;

            if (maxCourse.course.Students.Count - 1 < GetEffectiveMinStudents(maxCourse.course.Sport, semester))
                break;

            if (minCourse.course.Students.Count >= minCourse.course.Sport.MaxStudents)
                break;

            string movedStudentId = maxCourse.course.Students[^1];
            maxCourse.course.Students.RemoveAt(maxCourse.course.Students.Count - 1);
            minCourse.course.Students.Add(movedStudentId);
            changed = true;
        }
        while (changed);
    }

    /// <summary>
    /// From semester 3 on, the minimum is lowered by 2 but never below 1. For example, MinStudents
    /// 5 gives 5 in semester 1 and 3 in semester 3; MinStudents 2 in semester 4 gives 1.
    /// </summary>
    private int GetEffectiveMinStudents(Sport sport, int semester)
    {
        int bonus = semester >= 3 ? 2 : 0;
        return Math.Max(1, sport.MinStudents - bonus);
    }

    private async void MnuExpSettings_OnClick(object? sender, RoutedEventArgs e)
    {
        await ExportConfigurationAsync();
    }

    private void MnuExit_OnClick(object? sender, RoutedEventArgs e)
    {
        // Ends the process directly with exit code 0.
        Environment.Exit(0);
    }

    private void MnuHelp_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var url = "https://git.example/spplus/wiki";

            // UseShellExecute must be true so the operating system opens the URL in its default
            // handler instead of treating it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine("Fehler beim Öffnen des Links: " + ex.Message);
        }
    }

    private void MnuGit_OnClick(object? sender, RoutedEventArgs e)
    {
        try {
            String url = "https://git.example/spplus";

            // Same shell launch as the help link; a failure is only logged to the console.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine("Fehler beim Öffnen des Links: " + ex.Message);
        }
    }
    
    private void MnuAbout_OnClick(object? sender, RoutedEventArgs e)
    {
        // A plain non-modal window; Show returns immediately and does not block the main window.
        var msgWindow = new Window
        {
            WindowState = WindowState.Normal,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Width = 300,
            Height = 120,
        };

        Grid msgWindowGrid = new Grid();
        TextBlock msgWindowContent = new TextBlock { Text = $"spplus {ApplicationVersion}\n(c)2026 Example Org, Alex Example" };
        msgWindowGrid.Children.Add(msgWindowContent);
        msgWindow.Content = msgWindowGrid;
       
        msgWindow.Show();
    }
    private async void BtnImport_OnClick(object? sender, RoutedEventArgs e)
    {
        // The picker allows only .csv files and a single selection.
        IStorageProvider storageProvider = TopLevel.GetTopLevel(this)!.StorageProvider;
        // Start async operation to open the dialog.
        
        var file = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "CSV-Datei auswählen",
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new(".csv-Datei")
                {
                    Patterns = new[] {"*.csv"}
                }
            }
        });
        // A null or empty result means the dialog was cancelled, so nothing is imported.
        if(file is null) return;
        if(file.Count == 0) return;
        
        // Only the first picked file is read; LocalPath turns its URI into a file-system path.
        List<Student> importedStudents = import.ImportStudentsFromFile(file[0].Path.LocalPath);

        foreach (Student student in importedStudents)
        {
            // Imported students are appended to the existing list with no duplicate check here, so
            // importing the same file twice adds its students again.
            Settings.Instance.Students.Add(student);
        }

        RefreshImportedStudentList();
    }
}
