/*
 * Partial class of the main window that drives the students, courses and results tabs: it lists
 * imported students with a tally of choices per sport, lets the user edit one student or one sport
 * in place, runs course crafting, and imports or exports data through file pickers. All data lives
 * in the shared Settings.Instance (Students, Sports, NumCoursesPerSemester) and in CourseCrafter;
 * the list boxes hold references to those same objects. The edit handlers therefore write straight
 * into whatever item is selected. The Refresh methods rebuild list contents from Settings, so call
 * them after any change to the underlying collections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace spplus;

public partial class MainWindow : Window
{
    /// <summary>
    /// Public static and not readonly, so any code can read or overwrite it.
    /// </summary>
    public static string ApplicationVersion = "v1.2.24";
    
    /// <summary>
    /// Rebuilds the imported-student list and fills in three labels: the student count, the total
    /// number of chosen course names, and one line per sport with how many choices matched it.
    /// </summary>
    private void RefreshImportedStudentList()
    {
        LbStudentsImported.Items.Clear();
        int amountCourses = 0;
        foreach (var student in Settings.Instance.Students)
        {
            LbStudentsImported.Items.Add(student);
            
            amountCourses += student.SelectedCourseNames.Count;
        }

        LblStudentAmount.Content = Settings.Instance.Students.Count.ToString();
        LblSelectedAmount.Content = amountCourses.ToString();

        // Each sport is paired with the IDs of the students whose choices matched it. The pairs
        // keep the order of Settings.Instance.Sports, so the labels show sports in that order.
        List<(Sport, List<string>)> counterList = [];

        foreach (var sport in Settings.Instance.Sports)
        {
            counterList.Add((sport, []));
        }
        
        foreach (var student in Settings.Instance.Students)
        {
            foreach (var courseName in student.SelectedCourseNames)
            {
                foreach (var counter in counterList)
                {
                    // Matching uses AlternativeNames, not Name. A choice counts toward the first
                    // sport whose alternatives contain it, and the break stops it counting twice.
                    // A choice that no sport lists still adds to LblSelectedAmount but to no sport
                    // line.
                    if (counter.Item1.AlternativeNames.Contains(courseName))
                    {
                        // An ID is added once per matching choice. A student who picked two
                        // alternative names of the same sport therefore adds 2 to that sport's
                        // count.
                        counter.Item2.Add(student.ID);
                        
                        break;
                    }
                }
            }
        }

        // The label is cleared first because the loop below appends to it. For example, a sport
        // named Tennis with three matches adds "Tennis: 3" and a newline.
        LblNumVoted.Content = "";
        foreach (var counter in counterList)
        {
            LblNumVoted.Content += $"{counter.Item1.Name}: {counter.Item2.Count}\n";
        }
    }

    /// <summary>
    /// Crafting must finish before RefreshResultView, which reads each student's Result and the
    /// statistics. The tab then switches to show them.
    /// </summary>
    private void BtnCraftCourses_OnClick(object? sender, RoutedEventArgs e)
    {
        CourseCrafter.Craft();
        RefreshResultView();
        TclMainView.SelectedIndex = (int)CourseTab.Results;
    }
    
    /// <summary>
    /// Only right-clicks change the selection here. The context menu then acts on the row under the
    /// pointer, and left clicks keep the ListBox default behavior.
    /// </summary>
    private void LbResult_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(LbResult).Properties.IsRightButtonPressed)
            return;
        
        // Source is the visual element that was hit, and its DataContext is the ResultEntry of
        // that row. Clicking empty space leaves entry null.
        var ctrl = e.Source as Control;
        var entry = ctrl?.DataContext as ResultEntry;
        
        LbResult.SelectedItem = entry;  // null if empty area
    }

    /// <summary>
    /// Adds one ResultEntry for each slot in each student's Result, numbered from 1. It then shows
    /// the statistics text from CourseCrafter.
    /// </summary>
    private void RefreshResultView()
    {
        LbResult.Items.Clear();
        foreach (var student in Settings.Instance.Students)
        {
            // An exception for one student (for example, a null Result) is written to the console.
            // That student's remaining slots are skipped, but the other students are still listed.
            try
            {
                 for (var i = 0; i < student.Result.Length; i++)
                {
                    LbResult.Items.Add(new ResultEntry(student, i+1, student.Result[i]));
                }
                
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
            }
        }
        TbResultStatistics.Text = CourseCrafter.GenerateStatistics();
    }

    /// <summary>
    /// Shows the selected student's name, ID and first four chosen courses. Prepare fills every
    /// sport label with the "null" placeholder, and SetEmpty swaps any placeholder still present
    /// for "ungewählt".
    /// </summary>
    private void LbStudentsImported_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        void SetEmpty()
        {
            if (LblSport1.Content == "null")
                LblSport1.Content = "ungewählt";
            if (LblSport2.Content == "null")
                LblSport2.Content = "ungewählt";
            if (LblSport3.Content == "null")
                LblSport3.Content = "ungewählt";
            if (LblSport4.Content == "null")
                LblSport4.Content = "ungewählt";
        }
        
        void Prepare()
        {
            LblSport1.Content = "null";
            LblSport2.Content = "null";
            LblSport3.Content = "null";
            LblSport4.Content = "null";
        }
        Prepare();

        var student = LbStudentsImported.SelectedItem as Student;

        if (student is null)
        {
            TbStudentName.Text = string.Empty;
            TbStudentID.Text = string.Empty;
            SetEmpty();
            return;
        }

        // Labels are filled in order. If the student has fewer than four choices, the indexer
        // throws at the first missing one and the catch runs SetEmpty. Labels already set keep
        // their names, so with two choices labels 1 and 2 show names and 3 and 4 show "ungewählt".
        try
        {
            TbStudentName.Text = student.Name;
            TbStudentID.Text = student.ID;
            LblSport1.Content = student.SelectedCourseNames[0];
            LblSport2.Content = student.SelectedCourseNames[1];
            LblSport3.Content = student.SelectedCourseNames[2];
            LblSport4.Content = student.SelectedCourseNames[3];
        }
        catch
        {
            SetEmpty();
        }
    }

    /// <summary>
    /// Writes the box text back into the selected student. With nothing selected, the cast gives
    /// null and the assignment throws, which is ignored, so the edit is dropped. This also fires
    /// when the selection handler fills the box, writing back the same value.
    /// </summary>
    private void TbStudentName_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
            ((Student)LbStudentsImported.SelectedItem).Name = TbStudentName.Text;
        }
        catch 
        {
        }
    }

    private void TbStudentID_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
            ((Student)LbStudentsImported.SelectedItem).ID = TbStudentID.Text;
        }
        catch 
        {
        }
    }

    /// <summary>
    /// Loads the initial sport set into Settings, then rebuilds the course list so it shows those
    /// sports.
    /// </summary>
    private void BtnImportDefaultCourses_OnClick(object? sender, RoutedEventArgs e)
    {
        Settings.ImportInitial();
        RefreshCoursesList();
    }

    /// <summary>
    /// Clearing Items also clears the selection, which is why callers save and restore
    /// SelectedIndex around this. The context menu is regenerated because it depends on the sport
    /// list.
    /// </summary>
    private void RefreshCoursesList()
    {
        LbSportCourses.Items.Clear();
        foreach (var sp in Settings.Instance.Sports)
        {
            LbSportCourses.Items.Add(sp);
        }
        RegenerateContextMenu();
    }

    /// <summary>
    /// Loads the selected sport into the editor controls. Setting these values fires the
    /// value-changed handlers below, which write the same values back into that sport.
    /// </summary>
    private void LbSportCourses_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem is not null)
        {
            var item = LbSportCourses.SelectedItem as Sport;

            if (item is not null)
            {
                LblSportID.Content = item.ID;
                TbSportName.Text = item.Name;
                // Semester[0..3] feed the four per-semester course-count boxes, so Semester must
                // hold at least four entries.
                NudSportMaxStudents.Value = item.MaxStudents;
                NudSportMinStudents.Value = item.MinStudents;
                NudAmountCoursesSem1.Value = item.Semester[0];
                NudAmountCoursesSem2.Value = item.Semester[1];
                NudAmountCoursesSem3.Value = item.Semester[2];
                NudAmountCoursesSem4.Value = item.Semester[3];
                
                LbAlternativeNames.Items.Clear();
                foreach (var name in item.AlternativeNames)
                {
                    LbAlternativeNames.Items.Add(name);
                }
            }
        }
    }

    /// <summary>
    /// Regenerates the context menu after a rename so it shows the new name. With no selection, the
    /// throw is caught before that call, so nothing changes.
    /// </summary>
    private void TbSportName_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
            ((Sport)LbSportCourses.SelectedItem).Name = TbSportName.Text;
            RegenerateContextMenu();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Value is nullable decimal. An empty box becomes 0 through Convert.ToInt32, and a fractional
    /// value is rounded to the nearest integer, with ties going to the even one.
    /// </summary>
    private void NudSportMaxStudents_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            ((Sport)LbSportCourses.SelectedItem).MaxStudents = Convert.ToInt32(NudSportMaxStudents.Value);
        }
        catch 
        {
        }
    }

    private void NudSportMinStudents_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            ((Sport)LbSportCourses.SelectedItem).MinStudents = Convert.ToInt32(NudSportMinStudents.Value);
        }
        catch 
        {
        }
    }

    /// <summary>
    /// Each of the four semester handlers writes its own index of the selected sport's Semester
    /// array.
    /// </summary>
    private void NudAmountCoursesSem1_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            ((Sport)LbSportCourses.SelectedItem).Semester[0] = Convert.ToInt32(NudAmountCoursesSem1.Value);
        }
        catch 
        {
        }
    }

    private void NudAmountCoursesSem2_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            ((Sport)LbSportCourses.SelectedItem).Semester[1] = Convert.ToInt32(NudAmountCoursesSem2.Value);
        }
        catch 
        {
        }
    }

    private void NudAmountCoursesSem3_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            ((Sport)LbSportCourses.SelectedItem).Semester[2] = Convert.ToInt32(NudAmountCoursesSem3.Value);
        }
        catch 
        {
        }
    }

    private void NudAmountCoursesSem4_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            ((Sport)LbSportCourses.SelectedItem).Semester[3] = Convert.ToInt32(NudAmountCoursesSem4.Value);
        }
        catch 
        {
        }
    }

    private void BtnAlternativeCourseAdd_OnClick(object? sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Adds the typed name to both the model and the editor list, then clears the box. The course
    /// list is then rebuilt, and restoring the index fires the selection handler, which reloads the
    /// editor from the sport. With no sport selected, the first statement throws and nothing
    /// changes.
    /// </summary>
    private void BtnAlternativeNameAdd_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            ((Sport)LbSportCourses.SelectedItem).AlternativeNames.Add(TbSportAlternativeName.Text);
            LbAlternativeNames.Items.Add(TbSportAlternativeName.Text);
            TbSportAlternativeName.Text = "";
            var selectedInd = LbSportCourses.SelectedIndex;
            RefreshCoursesList();
            LbSportCourses.SelectedIndex = selectedInd;
        }
        catch 
        {
        }
    }

    /// <summary>
    /// The editor list is treated as the source of truth: the selected name is removed from it, and
    /// the sport's AlternativeNames is rebuilt from what remains.
    /// </summary>
    private void BtnAlternativeNameRemove_OnClick(object? sender, RoutedEventArgs e)
    {
        if (LbSportCourses.SelectedItem is not Sport)
            return;

        LbAlternativeNames.Items.Remove(LbAlternativeNames.SelectedItem);
        
        ((Sport)LbSportCourses.SelectedItem).AlternativeNames.Clear();
        foreach (var name in LbAlternativeNames.Items.Cast<string>())
        {
            ((Sport)LbSportCourses.SelectedItem).AlternativeNames.Add(name);
        }

        var selectedInd = LbSportCourses.SelectedIndex;
        RefreshCoursesList();
        LbSportCourses.SelectedIndex = selectedInd;
    }

    /// <summary>
    /// Asks for confirmation, and only a Yes answer clears every sport. The dialog text warns that
    /// this cannot be undone.
    /// </summary>
    private async void BtnClearCourseList_OnClick(object? sender, RoutedEventArgs e)
    {
        var res = await MessageBox.Show(this, $"Möchten Sie wirklich alle Kurse löschen?\n Dies kann nicht " +
            $"rückgängig gemacht werden.", "Wirklich fortfahren?", MessageBoxButton.YesNo);
        if (res == MessageBoxResult.Yes)
        {
            Settings.Instance.Sports.Clear();
            RefreshCoursesList();
        }
    }

    /// <summary>
    /// Removes the selected sport and rebuilds the list. Any exception is caught and ignored.
    /// </summary>
    private void BtnDeleteSinleCourse_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            Settings.Instance.Sports.Remove(LbSportCourses.SelectedItem as Sport);
            RefreshCoursesList();
        }
        catch (Exception)
        {
            
        }
    }

    /// <summary>
    /// Asks where to save the course PDF. A cancelled picker returns null and nothing is exported.
    /// Otherwise the local file path is passed to the exporter.
    /// </summary>
    private async void BtnExportCoursePDF_OnClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var storageProvider = topLevel.StorageProvider;

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "PDF-Datei speichern",
            SuggestedFileName = "spplus_kurse.pdf",
            SuggestedFileType = new FilePickerFileType(".pdf-Datei")
            {
                Patterns = ["*.pdf"]
            }
        });

        if (file is null)
            return;

        PdfExportUtility.ExportGeneratedCourses(file.Path.LocalPath);
    }

    /// <summary>
    /// These four handlers set the global per-semester course limits in
    /// Settings.Instance.NumCoursesPerSemester. This is separate from the per-sport Semester
    /// counts.
    /// </summary>
    private void NudSportMaxPerSemester1_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            Settings.Instance.NumCoursesPerSemester[0] = Convert.ToInt32(NudSportMaxPerSemester1.Value);
        }
        catch 
        {
        }
    }

    private void NudSportMaxPerSemester2_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            Settings.Instance.NumCoursesPerSemester[1] = Convert.ToInt32(NudSportMaxPerSemester2.Value);
        }
        catch 
        {
        }
    }

    private void NudSportMaxPerSemester3_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            Settings.Instance.NumCoursesPerSemester[2] = Convert.ToInt32(NudSportMaxPerSemester3.Value);
        }
        catch 
        {
        }
    }

    private void NudSportMaxPerSemester4_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        try
        {
            Settings.Instance.NumCoursesPerSemester[3] = Convert.ToInt32(NudSportMaxPerSemester4.Value);
        }
        catch 
        {
        }
    }

    /// <summary>
    /// Writes the results as JSON to the chosen path. A cancelled picker exports nothing.
    /// </summary>
    private async void BtnExportCourseCSV_OnClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var storageProvider = topLevel.StorageProvider;

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "CSV-Datei speichern",
            SuggestedFileName = "spplus_ergebnisse.json",
            SuggestedFileType = new FilePickerFileType(".json-Datei")
            {
                Patterns = ["*.json"]
            }
        });

        if (file is null)
            return;

        ExportUtility.ExportResultsToJson(file.Path.LocalPath);
    }

    /// <summary>
    /// Loads a results JSON file and replaces CourseCrafter.GeneratedCourses with its contents,
    /// sorted by the first tuple item and then by sport name. ReloadResult runs before the view
    /// refresh so that students' results match the loaded courses. Null or empty data leaves the
    /// current results unchanged.
    /// </summary>
    private async void MnuImpResult_OnClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var storageProvider = topLevel.StorageProvider;

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Ergebnis-CSV laden",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(".json-Datei")
                {
                    Patterns = ["*.json"]
                }
            ]
        });

        if (files == null || files.Count == 0)
            return;

        var data = import.ImportResultFromJson(files[0].Path.LocalPath);
        
        if (data != null && data.Count > 0)
        {
            CourseCrafter.GeneratedCourses = data
                .OrderBy(c => c.Item1)
                .ThenBy(c => c.Item2.Sport.Name)
                .ToList();
            
            CourseCrafter.ReloadResult();
            RefreshResultView();
        }
    }

    /// <summary>
    /// Returns a Task so callers can await the save. The null-forgiving operator assumes the window
    /// is attached to a top level.
    /// </summary>
    private async Task ExportConfigurationAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this)!;
        var storageProvider = topLevel.StorageProvider;

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Konfiguration speichern",
            SuggestedFileName = "spplus_konfiguration.json",
            SuggestedFileType = new FilePickerFileType(".json-Datei")
            {
                Patterns = ["*.json"]
            }
        });

        if (file is null)
            return;

        ExportUtility.ExportConfigurationToJson(file.Path.LocalPath);
    }
}
