/*
 * Holds the shared program settings: the student and sport lists and a four-entry count of courses
 * per semester, all reached through the static Instance. ImportInitial replaces the sport list
 * with a fixed set of thirteen sports. GetSportNameFromID then looks up names by the IDs it
 * assigned.
 */
namespace spplus;

public class Settings
{
	public System.Collections.Generic.List<Student> Students { get; set; } = new();
	public System.Collections.Generic.List<Sport> Sports { get; set; } = new();
	public int[] NumCoursesPerSemester { get; set; } = new[] { 10, 10, 11, 11 };

	public static void Import(string path)
	{
		
	}

	public static void ImportInitial()
	{
		// Clearing first makes repeated calls replace the list rather than append duplicate
		// sports.
		Instance.Sports.Clear();

        // IDs follow insertion order, starting at 1: Tischtennis gets 1, Badminton 2, through
        // Volleyball 13. Reordering or inserting entries shifts every later ID.
        int index = 1;
        Instance.Sports.Add(new Sport("Tischtennis")
        {
            ID = index++,
            AlternativeNames = {"Sport_TT"}
        });

        Instance.Sports.Add(new Sport("Badminton")
        {
            ID = index++,
            AlternativeNames = {"Sport_BM"}
        });

        Instance.Sports.Add(new Sport("Gymnastik/Tanz")
        {
            ID = index++,
            AlternativeNames = {"Sport_Gym"}
        });

        Instance.Sports.Add(new Sport("Schwimmen")
        {
            ID = index++,
            AlternativeNames = {"Sport_SW"},
            Semester = new [] {1, 1, 1, 1},
            MaxStudents = 18
        });
        
        Instance.Sports.Add(new Sport("Bouldern")
        {
            ID = index++,
            AlternativeNames = {"Sport_BO"},
            Semester = new [] {1, 1, 1, 1}
        });
        
        Instance.Sports.Add(new Sport("Basketball")
        {
	        ID = index++,
	        AlternativeNames = {"Sport_BS"}
        });

        Instance.Sports.Add(new Sport("Fitness")
        {
	        ID = index++,
	        AlternativeNames = {"Sport_Fit"}
        });

        Instance.Sports.Add(new Sport("Fußball")
        {
	        ID = index++,
	        AlternativeNames = {"Sport_Fuß"},
	        Semester = new [] {1, 0, 1, 0}
        });

        Instance.Sports.Add(new Sport("Handball")
        {
	        ID = index++,
	        AlternativeNames = {"Sport_HB"}
        });

        Instance.Sports.Add(new Sport("Leichtathletik")
        {
	        ID = index++,
	        AlternativeNames = {"Sport_LA"},
	        Semester = new [] {1, 0, 1, 0},
	        MaxStudents = 18
        });

        Instance.Sports.Add(new Sport("Tennis")
        {
	        ID = index++,
	        AlternativeNames = {"Sport_Te"}
        });

        Instance.Sports.Add(new Sport("Turnen")
        {
	        ID = index++,
	        AlternativeNames = {"Sport_Tur"}
        });

        Instance.Sports.Add(new Sport("Volleyball")
        {
	        ID = index++,
	        AlternativeNames = {"Sport_VB"}
        });
	}

	public static string? GetSportNameFromID(int id)
	{
		// Linear scan that returns the first sport with a matching ID, so the earliest entry wins
		// if IDs repeat. It returns null for an unknown ID or an empty list.
		foreach (var sport in Instance.Sports)
		{
			if (sport.ID == id)
				return sport.Name;
		}

		return null;
	}

	/// <summary>
	/// A mutable static field created at type load. Every static member here reads it, so assigning
	/// a new Settings redirects all of them.
	/// </summary>
	public static Settings Instance = new Settings();
}
