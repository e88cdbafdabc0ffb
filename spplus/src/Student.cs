using System.Collections.Generic;

namespace spplus
{
    /// <summary>
    /// Represented a student.
    /// </summary>
    public class Student
    {
        /// <summary>
        /// The student's ID.
        /// </summary>
        public string ID { get; set; } = "";

        /// <summary>
        /// The student's name.
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// The sport names that were selected by this student.
        /// </summary>
        public List<string> SelectedCourseNames { get; set; } = new List<string>();

        /// <summary>
        /// Result of course selection for this student.
        /// </summary>
        public string[] Result { get; set; } = new string[4];

        public Student() { }

        /// <summary>
        /// Formats as "Name (ID)".
        /// </summary>
        public override string ToString()
        {
            return Name + " (" + ID + ")";
        }

        /// <summary>
        /// Result keeps its default of four null entries, one per semester. The given list is
        /// stored itself, so later changes to it show through SelectedCourseNames.
        /// </summary>
        public Student(string id, string name, List<string> selectedCoursesNames)
        {
            ID = id;
            Name = name;
            SelectedCourseNames = selectedCoursesNames;
        }
    }
}
