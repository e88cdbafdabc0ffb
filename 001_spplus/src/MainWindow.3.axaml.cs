using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace spplus;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    //### Importing a student wishlist list, adding courses for an export, manipulating an existing export
    private void BtnImport_OnClick(object? sender, RoutedEventArgs e)
    {
        int i;

        TabItem? planningTab = null;
        TabItem? resultTab = null;

        for (i = 0; i < TclMainView.Items.Count; ++i)
        {
            if (((TabItem)TclMainView.Items[i]!).Name != null && ((TabItem)TclMainView.Items[i]!).Name!.Equals("TbiPlanning")) planningTab = (TabItem)TclMainView.Items[i]!;
            else if (((TabItem)TclMainView.Items[i]!).Name != null && ((TabItem)TclMainView.Items[i]!).Name!.Equals("TbiResults")) resultTab = (TabItem)TclMainView.Items[i]!;
        }

        // Import stops silently if no tab is named TbiResults, so renaming that tab in the XAML
        // disables import.
        if (resultTab == null) return;

        //Import daten
        if (!JsonDatabase.ImportFromFile(out List<ImportRawData>? inputData)) return;
        if (!JsonDatabase.Get(out ConfigData? config)) return;

        //Process data and create a new section of the lists
        BackendService.InitializeData();
        foreach(ImportRawData data in inputData!) BackendService.AddStudentToList(data);
        // The database points at the export file only for this save and then back at the import
        // file, so later reads of the current file see the import data.
        JsonDatabase.SetFilenameFromPath(JsonDatabase.FilenameExport);
        JsonDatabase.SaveFile();
        JsonDatabase.SetFilenameFromPath(JsonDatabase.FilenameImport);

        LbStudentsImported.ItemsSource = BackendService.ImportedStudents.ToArray();
        // Selecting the first entry fills the detail fields through the selection handler.
        LbStudentsImported.SelectedIndex = 0;
    }

    private void BtnCraftCourses_OnClick(object? sender, RoutedEventArgs e)
    {
        // Without an import configuration or a log path, nothing is generated and no message is
        // shown.
        if (!JsonDatabase.Get(out ImportConfiguration? config, JsonDatabase.FilenameImport) || string.IsNullOrWhiteSpace(config!.LogFilepath)) return;
        
        // The generated courses are saved to the export file before the tables are built.
        BackendService.FillSportCourses();
        JsonDatabase.SaveFile(JsonDatabase.FilenameExport);
        
        ConsoleTableBuilder? rangTable = BackendService.CalculateWishCodeAmount();
        ConsoleTableBuilder? studentsTable = BackendService.CreateStudentTable();
        
        rangTable.ExportAsString(out string exportString, config!.WishCodePadding);
        // The wish-code table is written to the log folder with the configured padding.
        rangTable.ExportAsFile(Utils.GetRelativeFilepath(config.LogFilepath), "wishCodeList.csv", config.WishCodePadding); 
        studentsTable.ExportAsString(out exportString);
        studentsTable.ExportAsFile(Utils.GetRelativeFilepath(config.LogFilepath), "studentTable.csv");
        
        LbSportCourses.ItemsSource = BackendService.Mapping.GetCourseEnumerable();
        LbResult.ItemsSource = BackendService.ImportedStudents.ToArray();
        LbStudentsImported.ItemsSource = BackendService.ImportedStudents.ToArray();
        
        TxtMsg.ExportChunkedStringList(out string filepathMsg);
        
        MsgBox.Show(this, "Sportkurse erzeugt", 
            $"Die Kurse wurden erfolgreich erstellt.\n\nEine Übersicht der Kurse inklusive ihrer Belegung kann in der Datei:\n\n{filepathMsg}\n\nentnommen werden."); //Kurs-Basteln beendet.
        // Index 1 is the Kurse tab, so this depends on the tab order in the XAML.
        TclMainView.SelectedIndex = 1;
        
    }

    private void MnuExpSettings_OnClick(object? sender, RoutedEventArgs e)
    {
        FileDialog dialog = new FileDialog(this, FileDialog.EMode.File);
        // The tabs stay disabled while the dialog is open, and the callback enables them again.
        TclMainView.IsEnabled = false;
        dialog.Show((_,_) =>
        {
            // If the dialog is cancelled, the settings are written to the import filename.
            // Afterwards the active filename is the chosen path, or the export filename.
            JsonDatabase.SetFilenameFromPath(dialog.result ?? JsonDatabase.FilenameImport);
            JsonDatabase.SaveFile();
            JsonDatabase.SetFilenameFromPath(dialog.result ?? JsonDatabase.FilenameExport);
            TclMainView.IsEnabled = true;
        });
    }

    private void MnuImpResult_OnClick(object? sender, RoutedEventArgs e)
    {
        FileDialog dialog = new FileDialog(this, FileDialog.EMode.Json);
        TclMainView.IsEnabled = false;
        dialog.Show((_,_) =>
        {
            // Reading from the chosen file, or from the import file on cancel, replaces the
            // students and the course mapping with that file's contents.
            JsonDatabase.SetFilenameFromPath(dialog.result ?? JsonDatabase.FilenameImport);
            JsonDatabase.Read();
            JsonDatabase.SetFilenameFromPath(dialog.result ?? JsonDatabase.FilenameExport);
            
            BackendService.ImportedStudents = JsonDatabase.Data.Students;
            BackendService.Mapping = JsonDatabase.Data.Map;
            
            LbSportCourses.ItemsSource = BackendService.Mapping.GetCourseEnumerable();
            LbResult.ItemsSource = BackendService.ImportedStudents.ToArray();
            LbStudentsImported.ItemsSource = BackendService.ImportedStudents.ToArray();
            LbStudentsImported.SelectedIndex = 0;
            
            TbResultLog.Text = "";

            XFont font = new XFont("Arial", 8);
            XPdfFontOptions fontOptions = new XPdfFontOptions(PdfFontEncoding.Unicode);
            PdfDocument doc = new PdfDocument();

            foreach (RawData rd in BackendService.ImportedStudents)
            {
                foreach (string str in BackendService.CourseMapping(rd).ToArray())
                {
                    TbResultLog.Text += str;
                    TbResultLog.Text += "\r\n";
                }
                TbResultLog.Text += "\r\n";
            }
            
            // Text in this panel cannot be selected, so the message points users to the log panel.
            TbResultTextout.Text = "Textauswahl bitte im LOG-PANEL vornehmen!";
            // The results tab is found by name, so this step does not depend on tab order.
            TabItem? tab = TclMainView.Items.Cast<TabItem>().FirstOrDefault(t => t.Name != null && t.Name.Equals("TbiResults"));
            if (tab != null) TclMainView.SelectedIndex = TclMainView.Items.IndexOf(tab);
            
            TbResultStatistics.Text = BackendService.CreateStatistics();
            
            // The same dialog is reused in PDF mode. The tab control stays disabled until this
            // second callback runs. On cancel the file goes to result.pdf in the working
            // directory.
            dialog.SelectMode(FileDialog.EMode.Pdf);
            dialog.Show((_,_) => {
                doc.Save(dialog.result ?? "result.pdf");
                string path = dialog.result ?? "result.pdf";
                MsgBox.Show(this, "Rangliste",
                    $"Die Rangliste wurde in der Datei:\n\n{path}\n\nerfolgreich erstellt.");
                TclMainView.IsEnabled = true;
            });
        });
    }

    private void MnuExit_OnClick(object? sender, RoutedEventArgs e)
    {
        Console.WriteLine("Exit");
        // Environment.Exit ends the process immediately with exit code 0.
        Environment.Exit(0);
    }

    private void MnuHelp_OnClick(object? sender, RoutedEventArgs e)
    {
        Console.WriteLine("documentation");
        WebpageViewer.Show(this, @"spplus\documentation\help.html");
    }

    private void MnuGit_OnClick(object? sender, RoutedEventArgs e)
    {
        Utils.OpenUrl("http://git.example/dev/spplus");
        Console.WriteLine("git");
    }

    private void MnuAbout_OnClick(object? sender, RoutedEventArgs e)
    {
        Console.WriteLine("about");
        WebpageViewer.Show(this, @"spplus\documentation\about.html");
    }
    
    
    //###################################################################################################################
    //###Planning
    //###Show selected student
    private void LbStudentsImported_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LbStudentsImported.SelectedItem == null) return;
        if (!BackendService.GetRawData((RawData)LbStudentsImported.SelectedItem, out RawData? data)) return;
        // Filling these boxes raises their TextChanged handlers, which write the same values back
        // to the selected entry.
        TbStudentID.Text = data!.ID.ToString();
        TbStudentName.Text = string.Concat(data.Surname, ", ", data.Forename);
        // Wishcodes needs at least four entries, or indexing throws.
        LblSport1.Content = data.Wishcodes[0];
        LblSport2.Content = data.Wishcodes[1];
        LblSport3.Content = data.Wishcodes[2];
        LblSport4.Content = data.Wishcodes[3];
        int ges = 0, voted = 0;
        for (int i = 0; i < 4; ++i)
        {
            if (!int.TryParse(data.Wishcodes[i], out int val)) continue;
            if (val < 7) ++ges;
            if (val > 2 && val < 7) ++voted;
        }

        LblSelectedAmount.Content = ges.ToString();
        LblNumVoted.Content = $"{voted.ToString()} von 4";
        // The count is taken from the current list items, or 0 if no list is set.
        LblStudentAmount.Content = (LbStudentsImported.ItemsSource?.Cast<object>().Count() ?? 0).ToString();
    }

    private void TbStudentID_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (LbStudentsImported.SelectedItem == null || string.IsNullOrWhiteSpace(TbStudentID.Text)) return;
        if (!BackendService.GetRawData((RawData)LbStudentsImported.SelectedItem, out RawData? data)) return;
        // An ID that does not parse leaves the previous ID in place, even though the box shows the
        // new text.
        if (!int.TryParse(TbStudentID.Text, out int id)) return;
        data!.ID = id;
    }

    private void TbStudentName_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (LbStudentsImported.SelectedItem == null || string.IsNullOrWhiteSpace(TbStudentName.Text)) return;
        if (!BackendService.GetRawData((RawData)LbStudentsImported.SelectedItem, out RawData? data)) return;
        string? surname = Utils.SurnameFromFullname(TbStudentName.Text);
        string? forename = Utils.ForenameFromFullname(TbStudentName.Text);
        // If the name cannot be split into surname and forename, the entry is left unchanged.
        if (surname == null || forename == null) return;
        data!.Surname = surname;
        data.Forename = forename;
        // The list items show the name, so they are refreshed after the change.
        LbStudentsImported.ForceRefreshItems();
    }

    //#####################################################################################################################
    //###Zeige Sportkurs zum Bearbeiten und Anzeigen
    private void LbSportCourses_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;

        // Setting these values raises the ValueChanged handlers, which write the same values back
        // to the selected course.
        LblSportID.Content = course!.GetID();
        TbSportName.Text = course.GetName();
        NudSportMinStudents.Value = (decimal)course.SetMinimumCoursesInList;
        NudSportMaxStudents.Value = (decimal)course.SetMaximumCoursesInList;
        NudAmountCoursesSem1.Value = (decimal)course.SetAmountSeminar1Courses;
        NudAmountCoursesSem2.Value = (decimal)course.SetAmountSeminar2Courses;
        NudAmountCoursesSem3.Value = (decimal)course.SetAmountSeminar3Courses;
        NudAmountCoursesSem4.Value = (decimal)course.SetAmountSeminar4Courses;
        NudSportMaxPerSemester1.Value = (decimal)course.SetMaximumSportcoursesPerSeminar1;
        // The semester 2 box is tied to SetMinimumSportcoursesPerSeminar2 both here and in its
        // change handler.
        NudSportMaxPerSemester2.Value = (decimal)course.SetMinimumSportcoursesPerSeminar2;
        NudSportMaxPerSemester3.Value = (decimal)course.SetMaximumSportcoursesPerSeminar3;
        NudSportMaxPerSemester4.Value = (decimal)course.SetMaximumSportcoursesPerSeminar4;
        LbAlternativeNames.ItemsSource = course.SetAlternativeNames.ToArray();
    }

    private void TbSportName_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || string.IsNullOrWhiteSpace(TbSportName.Text)) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.SetName(TbSportName.Text);
    }

    private void NudSportMaxStudents_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudSportMaxStudents.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        // The decimal-to-int cast drops any fraction, so 12.7 is stored as 12.
        course!.SetMaximumCoursesInList = (int)(NudSportMaxStudents.Value ?? 0);
    }

    private void NudSportMinStudents_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudSportMinStudents.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.SetMinimumCoursesInList = (int)(NudSportMinStudents.Value ?? 0); }

    private void NudAmountCoursesSem1_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudAmountCoursesSem1.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        // The decimal-to-byte cast drops any fraction and throws OverflowException for values
        // outside 0–255.
        course!.SetAmountSeminar1Courses = (byte)(NudAmountCoursesSem1.Value ?? 0);
    }

    private void NudAmountCoursesSem2_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudAmountCoursesSem2.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.SetAmountSeminar2Courses = (byte)(NudAmountCoursesSem2.Value ?? 0);
    }

    private void NudAmountCoursesSem3_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudAmountCoursesSem3.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.SetAmountSeminar3Courses = (byte)(NudAmountCoursesSem3.Value ?? 0);
    }

    private void NudAmountCoursesSem4_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudAmountCoursesSem4.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.SetAmountSeminar4Courses = (byte)(NudAmountCoursesSem4.Value ?? 0);
    }
    
    private void BtnAlternativeNameAdd_OnClick(object? sender, RoutedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudAmountCoursesSem4.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.AddAlternativeName(TbSportAlternativeName.Text);
        // ToArray gives a snapshot, so the list needs a new ItemsSource after each change.
        LbAlternativeNames.ItemsSource = course.SetAlternativeNames.ToArray();
    }

    private void BtnAlternativeNameRemove_OnClick(object? sender, RoutedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || LbAlternativeNames.SelectedItem == null ||
            NudAmountCoursesSem4.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.RemoveAlternativeName((string)LbAlternativeNames.SelectedItem);
        LbAlternativeNames.ItemsSource = course.SetAlternativeNames.ToArray();
    }

    private void NudSportMaxPerSemester1_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudSportMaxPerSemester1.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.SetMaximumSportcoursesPerSeminar1 = (byte)(NudSportMaxPerSemester1.Value ?? 0);
    }

    private void NudSportMaxPerSemester2_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudSportMaxPerSemester2.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.SetMinimumSportcoursesPerSeminar2 = (byte)(NudSportMaxPerSemester2.Value ?? 0);
    }

    private void NudSportMaxPerSemester3_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudSportMaxPerSemester3.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.SetMaximumSportcoursesPerSeminar3 = (byte)(NudSportMaxPerSemester3.Value ?? 0);
    }

    private void NudSportMaxPerSemester4_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (LbSportCourses.SelectedItem == null || NudSportMaxPerSemester4.Value == null) return;
        if (!BackendService.GetCourse((string)LbSportCourses.SelectedItem, out Course? course)) return;
        course!.SetMaximumSportcoursesPerSeminar4 = (byte)(NudSportMaxPerSemester4.Value ?? 0);
    }

    //##############################################################################
    //### Anzeige der Ergebnisse 
    private void LbResult_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
    }
    
    //#####################################################################################################################
    //### Export eines Kurszettels für eine*n Schüler*in
    private void BtnExportCoursePDF_OnClick(object? sender, RoutedEventArgs e)
    {
        if (LbResult.SelectedItem == null) return;
        TclMainView.IsEnabled = false;
        FileDialog dialog = new FileDialog(this, FileDialog.EMode.Pdf);
        string finalText = "";
        if (!BackendService.GetCourseMap((RawData)LbResult.SelectedItem, out CourseMap? map)) return;
        foreach (string str in map!.WishcodeToConnectedCourse.Select(x => $"Semester {x.Key}: {x.Value}"))
            finalText += str + "\r\n";
        dialog.Show((_, _) =>
        {
            string path = dialog.result ?? "kurszettel.pdf";
            // The student is picked by LbResult.SelectedIndex from ImportedStudents, so LbResult
            // must list the students in the same order as ImportedStudents.
            BackendService.CreatePdfForStudent(path, BackendService.ImportedStudents.ToArray()?[(int)LbResult.SelectedIndex!]!);
            MsgBox.Show(this, "Export als PDF Kurszettel", $"Der Inhalt des ausgewählten Ergebnisses wurde:\n\n{path}\n\nexportiert.");
            TclMainView.IsEnabled = true;
        });
    }

    private void BtnExportCourseCSV_OnClick(object? sender, RoutedEventArgs e)
    {
        if (LbResult.SelectedItem == null) return;
        TclMainView.IsEnabled = false;
        FileDialog dialog = new FileDialog(this, FileDialog.EMode.Csv);
        string finalText = "";
        if (!BackendService.GetCourseMap((RawData)LbResult.SelectedItem, out CourseMap? map)) return;
        foreach (string str in map!.WishcodeToConnectedCourse.Select(x => $"Semester {x.Key};{x.Value}")) finalText += str + "\r\n";
        dialog.Show((_, _) =>
        {
            string path = dialog.result ?? "kurszettel.csv";
            // The student is looked up by index, as in the PDF export, so the result list order
            // must match ImportedStudents.
            BackendService.CreateTableForStudent(out ConsoleTableBuilder? table, BackendService.ImportedStudents.ToArray()?[(int)LbResult.SelectedIndex!]!);
            table!.ExportAsString(out string exportString);
            if (!File.Exists(path)) File.Create(path).Close(); //File erzeugen, wenn man es nicht hat.
            File.WriteAllText(path, exportString);
            MsgBox.Show(this, "Export zur csv",
                $"Der Inhalt des ausgewählten Ergebnisses wurde:\n\n{path}\n\nzur csv Ausgabe exportiert.");
            TclMainView.IsEnabled = true;
        });
    }
    
    //### Sportkursliste leeren
    private void BtnClearCourseList_OnClick(object? sender, RoutedEventArgs e)
    {
        TclMainView.IsEnabled = false;
        // Only the course list is cleared, and the students stay as they are.
        BackendService.Mapping.ClearCourseList();
        
        LbSportCourses.ItemsSource = BackendService.Mapping.GetCourseEnumerable();
        MsgBox.Show(this, "Sportkursliste", "Die Sportkurse wurden erfolgreich gelöscht.");
        TclMainView.IsEnabled = true;
    }
    
    //### Ausgewählten Sportkurs entfernen
    private void BtnDeleteSinleCourse_OnClick(object? sender, RoutedEventArgs e)
    {
        TclMainView.IsEnabled = false;
        
        //Hier wird der JsonParser für den Import umgangen und ein direkter JsonParser für den Kursexport verwendet.
        if (!JsonDatabase.Get(out ImportSportDescription? import, JsonDatabase.FilenameExport))
        {
            MsgBox.Show(this, "Standardkursimport - Exportdatei von sportkursen nicht gefunden",
                $"Die Exportdatei:\n\n{JsonDatabase.FilenameExport}\n\nwurde nicht gefunden.");
            TclMainView.IsEnabled = true;
            return;
        }
        
        List<ImportSportDescription>? exportedSportDescription;
        //String verarbeiten
        string jsonContent = File.ReadAllText(JsonDatabase.FilenameExport);
        jsonContent = jsonContent.Replace("\\u0022", "");
        jsonContent = jsonContent.Replace("\\u005C", "");
        jsonContent = jsonContent.Replace("\\u000D", ".");
        
        JsonSerializerOptions options = new JsonSerializerOptions();
        exportedSportDescription = JsonSerializer.Deserialize<List<ImportSportDescription>>(jsonContent, options);

        // Deletion rebuilds the mapping from the export file instead of editing the mapping in
        // memory, so course edits made in this tab since that file was last written are not
        // carried over.
        BackendService.Mapping = new MapCollection();
        List<Course> courses = new List<Course>();
        foreach (ImportSportDescription desc in exportedSportDescription!)
        {
            // Every description whose name matches the selected item exactly, case-sensitively, is
            // dropped. With nothing selected, all courses are reloaded.
            if (LbSportCourses.SelectedItem != null && desc.Name!.Equals((string)LbSportCourses.SelectedItem)) continue;
            Course crs = new Course(desc);
            // With SeparatedNumbering the ID is the sum of the four semester counts. For example,
            // counts 2, 1, 0 and 3 give ID 6.
            if (JsonDatabase.Data.Config.SeparatedNumbering)
                crs.SetID(crs.SetSem1CourseCount + crs.SetSem2CourseCount + crs.SetSem3CourseCount + crs.SetSem4CourseCount);
            courses.Add(crs);
        }
        
        BackendService.Mapping.SetCourses(courses.ToArray());
        
        LbSportCourses.ItemsSource = BackendService.Mapping.GetCourseEnumerable();
        MsgBox.Show(this, "Sportkurs gelöscht",
            $"Der gewählte Sportkurs wurde erfolgreich gelöscht.");
        TclMainView.IsEnabled = true;
    }
    
    //### Standardkurse importieren
    private void BtnImportDefaultCourses_OnClick(object? sender, RoutedEventArgs e)
    {
        TclMainView.IsEnabled = false;
        //Hier wird der JsonParser für den Import umgangen und ein direkter JsonParser für den Kursexport verwendet.
        if (!JsonDatabase.Get(out ImportSportDescription? import, JsonDatabase.FilenameExport))
        {
            MsgBox.Show(this, "Standardkursimport - Exportdatei von sportkursen nicht gefunden",
                $"Die Exportdatei:\n\n{JsonDatabase.FilenameExport}\n\nwurde nicht gefunden.");
            TclMainView.IsEnabled = true;
            return;
        }
        
        //String verarbeiten
        string jsonContent = File.ReadAllText(JsonDatabase.FilenameExport);
        jsonContent = jsonContent.Replace("\\u0022", "");
        jsonContent = jsonContent.Replace("\\u005C", "");
        jsonContent = jsonContent.Replace("\\u000D", ".");
        List<ImportSportDescription>? exportedSportDescription;

        JsonSerializerOptions options = new JsonSerializerOptions();
        exportedSportDescription = JsonSerializer.Deserialize<List<ImportSportDescription>>(jsonContent, options);

        // Existing courses are kept and the imported ones are added to them, unlike deletion,
        // which starts from a new MapCollection.
        if (BackendService.Mapping == null) BackendService.Mapping = new MapCollection();
        foreach (ImportSportDescription desc in exportedSportDescription!)
        {
            Course crs = new Course(desc);
            if (JsonDatabase.Data.Config.SeparatedNumbering)
                crs.SetID(crs.SetSem1CourseCount + crs.SetSem2CourseCount + crs.SetSem3CourseCount + crs.SetSem4CourseCount);
            BackendService.Mapping.AddCourse(crs);
        }

        LbSportCourses.ItemsSource = BackendService.Mapping.GetCourseEnumerable();
        MsgBox.Show(this, "Importdateien",
            $"Die Kursdaten aus der Datei:\n\n{JsonDatabase.FilenameExport}\n\nwurden erfolgreich eingelesen.");
        TclMainView.IsEnabled = true;
    }
}
