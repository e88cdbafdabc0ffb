using System;
using System.Collections.Generic;

namespace spplus
{
    /// <summary>
    /// Represenation of a sport.
    /// </summary>
    public class Sport
    {
        /// <summary>
        /// The sport's ID.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// The sport's name.
        /// </summary>
        public string Name { get; set; } = "Neuer Kurs";

        /// <summary>
        /// The sport's maximum amount of students each time it is chosen.
        /// </summary>
        public int MaxStudents { get; set; } = 25; 

        /// <summary>
        /// The sport's minimum amount of students each time it is chosen.
        /// </summary>
        public int MinStudents { get; set; } = 5; 

        /// <summary>
        /// Index 0 to 3.
        /// Represents semester one to four.
        /// Value is amount of courses persemester this Sport is held.
        /// </summary>
        public int[] Semester { get; set; } = new[] { 2, 2, 2, 2 };

        /// <summary>
        /// Additional names of this sport to allow flexibility when selecting sports for a student.
        /// </summary>
        public List<string> AlternativeNames { get; set; } = new List<string>();

        /// <summary>
        /// The parameterless constructor is protected, so outside code must at least supply a name.
        /// </summary>
        protected Sport() { }

        public Sport(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Stores semester and alternativeNames as given. Readers expect semester to hold one count
        /// per semester, indices 0 to 3.
        /// </summary>
        public Sport(string name, int maxCoursesPerSemester, int maxStudents, int minStudents, int[] semester, List<string> alternativeNames)
        {
            Name = name;
            MaxStudents = maxStudents;
            MinStudents = minStudents;
            Semester = semester;
            AlternativeNames = alternativeNames;
        }

        public override string ToString()
        {
            // Each alternative name is followed by ", ". For example, name "A" with ["B"] gives "A
            // (B, )", and no alternatives give "A ()".
            var alts = "";
            foreach (var alt in AlternativeNames) alts += alt + ", ";
            return Name + " (" + alts + ")";
        }
    }
}
