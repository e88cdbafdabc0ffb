namespace spplus;

/// <summary>
/// One line of the results list: a student's course in one semester (1 to 4), or null when the
/// student has none there.
/// </summary>
public class ResultEntry
{
    public Student Student { get; }
    public int Semester { get; }
    public string? Course { get; }

    public ResultEntry(Student student, int semester, string? course)
    {
        Student = student;
        Semester = semester;
        Course = course;
    }

    public override string ToString()
    {
        return $"{Student} - Semester {Semester}: {Course ?? "kein Kurs"}";
    }
}

/// <summary>
/// Indices of the tabs in TclMainView.
/// </summary>
public enum CourseTab
{
    Planning,
    Courses,
    Results
}
