/*
 * Builds sport course assignments for students across four semesters and converts between them and
 * each student's Result array. Craft fills the shared GeneratedCourses list in stages: it collects
 * interested students per sport, opens courses, tops them up, evens out sizes, splits large
 * courses into free course slots, opens or borrows for leftover interest, and repairs students
 * with empty semesters. It finishes by writing a remaining report and the per-student results.
 * Craft's local functions share per-sport pending lists and per-semester placement lists, and each
 * move across semesters updates both a course's Students and the matching placement list.
 * RebuildGeneratedCoursesFromResults goes the other way and rebuilds courses from imported
 * results, while ReloadResult validates GeneratedCourses and rewrites every student's Result from
 * it.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace spplus
{
    /// <summary>
    /// All members are static and work on the same GeneratedCourses list, so every call reads and
    /// changes one shared course state.
    /// </summary>
    public class CourseCrafter
    {
        /// <summary>
        /// Replaces GeneratedCourses with courses rebuilt from imported Result arrays, matched to
        /// the current students by ID. Each semester and sport gets exactly one course, so students
        /// who took the same sport in the same semester end up together even if they were in
        /// separate courses before.
        /// </summary>
        public static void RebuildGeneratedCoursesFromResults(IEnumerable<Student> importedResults)
        {
            // Drops entries with blank IDs and keeps only the first entry per ID, compared without
            // case, so "A1" and "a1" count as one imported student.
            Dictionary<string, Student> importedResultsById = importedResults
                .Where(student => !string.IsNullOrWhiteSpace(student.ID))
                .GroupBy(student => student.ID, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Keyed by 1-based semester and sport name; the tuple key compares names ordinally and
            // with case.
            Dictionary<(int Semester, string SportName), CourseInstance> rebuilt = new Dictionary<(int Semester, string SportName), CourseInstance>();

            foreach (Student student in Settings.Instance.Students)
            {
                // Students without an imported entry contribute nothing and end up in no course.
                if (!importedResultsById.TryGetValue(student.ID, out Student importedStudent))
                    continue;

                for (int semester = 0; semester < 4; semester++)
                {
                    // A Result array shorter than four entries leaves its later semesters empty.
                    if (importedStudent.Result.Length <= semester)
                        continue;

                    // Empty entries and the literal text "null" resolve to no sport, so that
                    // semester stays unassigned.
                    Sport sport = ResolveSportFromCourseName(importedStudent.Result[semester]);
                    if (sport == null)
                        continue;

                    var key = (semester + 1, sport.Name);
                    if (!rebuilt.TryGetValue(key, out CourseInstance course))
                    {
                        course = new CourseInstance
                        {
                            Sport = sport,
                            Students = new List<string>()
                        };
                        rebuilt[key] = course;
                    }

                    // Keeps each ID once per course, which matters when two local students share
                    // an ID and so map to the same imported entry.
                    if (!course.Students.Contains(student.ID))
                        course.Students.Add(student.ID);
                }
            }

            // Ordered by semester, then by sport name, so courses appear grouped by semester.
            GeneratedCourses = rebuilt
                .Select(entry => (Semester: entry.Key.Semester, Course: entry.Value))
                .OrderBy(course => course.Semester)
                .ThenBy(course => course.Course.Sport.Name)
                .ToList();
        }

        /// <summary>
        /// Returns the first sport in Settings.Instance.Sports whose Name or any AlternativeNames
        /// entry matches ignoring case, or null when nothing matches.
        /// </summary>
        private static Sport ResolveSportFromCourseName(string courseName)
        {
            if (string.IsNullOrWhiteSpace(courseName) || string.Equals(courseName, "null", StringComparison.OrdinalIgnoreCase))
                return null;

            return Settings.Instance.Sports.FirstOrDefault(sport =>
                string.Equals(sport.Name, courseName, StringComparison.OrdinalIgnoreCase) ||
                sport.AlternativeNames.Any(alt => string.Equals(alt, courseName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Shared result of Craft and of the import rebuild; semester is 1-based, so per-semester
        /// arrays are indexed with semester - 1.
        /// </summary>
        public static List<(int semester, CourseInstance course)> GeneratedCourses = new();

        /// <summary>
        /// Runs the full generation in a fixed order; each stage works on what earlier stages left
        /// in the pending lists, so reordering stages changes the result. Writes a remaining report
        /// to TbResultTextout and ends with ReloadResult, which overwrites every student's Result.
        /// </summary>
        public static void Craft()
        {
            GeneratedCourses = new();

            // Counts calls to Termination, which caps the opening phase at 20 rounds.
            int globalCount = 0;
            // Pairs each sport with the IDs of students still waiting for it; stages remove IDs
            // once placed, and the report at the end reads what is left.
            List<(Sport, List<string>)> initial_sportlist = new();
            foreach (var sport in Settings.Instance.Sports)
            {
                initial_sportlist.Add((sport, new()));
            }
            // Who is already placed in each semester, index 0 for semester 1; used to keep a
            // student to one course per semester.
            List<string>[] students_in_semester = { new(), new(), new(), new() };
            foreach (var student in Settings.Instance.Students)
            {
                // Matches selected names only against AlternativeNames, not Name, and each name
                // goes to the first matching sport; a name selected twice adds the ID twice to
                // that sport's list.
                foreach (var sportname in student.SelectedCourseNames)
                {
                    foreach (var sp in initial_sportlist)
                    {
                        if (sp.Item1.AlternativeNames.Contains(sportname))
                        {
                            sp.Item2.Add(student.ID);
                            break;
                        }
                    }
                }
            }

            // Each round tries to open at most one new course per sport; Termination decides when
            // the rounds stop.
            while (!Termination())
            {
                Console.WriteLine($"Calculating... ({globalCount})");

                foreach (var sd in initial_sportlist)
                {
                    // Sports with fewer pending students than the full MinStudents are skipped in
                    // this phase, even where semesters 3 and 4 would accept fewer.
                    if (sd.Item2.Count < sd.Item1.MinStudents) continue;

                    // 0 means no semester can take another course of this sport.
                    int sem = CalculateSemester(sd.Item1, sd.Item2);

                    if (sem > 0)
                    {
                        CourseInstance course = new();
                        course.Sport = sd.Item1;
                        course.Students = new List<string>();
                        // Walks the pending list from its end so RemoveAt does not shift entries
                        // still to be visited; the students taken are the last ones listed, up to
                        // MaxStudents.
                        for (int s = sd.Item2.Count - 1; s >= 0; s--)
                        {
                            if (course.Students.Count >= course.Sport.MaxStudents) break;

                            var student = sd.Item2[s];
                            // Students who already have a course in that semester stay pending for
                            // other semesters.
                            if (students_in_semester[sem - 1].Contains(student)) continue;

                            course.Students.Add(student);
                            students_in_semester[sem - 1].Add(student);
                            sd.Item2.RemoveAt(s);
                        }

                        // Too few students for this semester: the course is dropped, its students
                        // are unplaced and appended back to the pending list, so their order in it
                        // changes.
                        if (course.Students.Count < GetMinStudentsForSemester(course.Sport, sem))
                        {
                            foreach (var student in course.Students)
                            {
                                students_in_semester[sem - 1].Remove(student);
                                sd.Item2.Add(student);
                            }
                            continue;
                        }

                        GeneratedCourses.Add((sem, course));
                    }
                }
            }

            // Fills existing courses with remaining pending students before any rebalancing.
            FinishConstruction();


            int maxIterations = 20;
            int iterationCount = 0;
            bool courseMoved;

            // Evens out course sizes within one sport across semesters: whenever one course has at
            // least two more students than another of the same sport, one student moves from the
            // larger to the smaller, at most one per ordered pair per pass. Passes repeat until
            // nothing moves or 20 passes have run. Pairs in the same semester never move anyone,
            // because the student is already placed in that semester.
            do
            {
                courseMoved = false;
                iterationCount++;

                // The grouping is rebuilt each pass; its tuples share their CourseInstance objects
                // with GeneratedCourses, so moves change the real courses.
                var coursesBySport = GeneratedCourses.GroupBy(c => c.course.Sport.Name);

                foreach (var sportGroup in coursesBySport)
                {
                    var coursesInThisSport = sportGroup.ToList();
                    for (int iSource = 0; iSource < coursesInThisSport.Count; iSource++)
                    {
                        for (int iTarget = 0; iTarget < coursesInThisSport.Count; iTarget++)
                        {
                            if (iSource == iTarget) continue;

                            var sourceCourse = coursesInThisSport[iSource];
                            var targetCourse = coursesInThisSport[iTarget];

                            // Example: 10 against 8 moves one student, 9 against 8 does not.
                            if (sourceCourse.course.Students.Count > targetCourse.course.Students.Count + 1)
                            {
                                for (int studentIndexInSource = sourceCourse.course.Students.Count - 1; studentIndexInSource >= 0; studentIndexInSource--)
                                {
                                    string studentId = sourceCourse.course.Students[studentIndexInSource];

                                    // Moves the last suitable student: they must have no course in
                                    // the target semester, the target must be below MaxStudents,
                                    // and the source must keep its semester minimum.
                                    if (CanMoveStudentToTargetSemester(targetCourse.semester, studentId) && targetCourse.course.Students.Count < targetCourse.course.Sport.MaxStudents && sourceCourse.course.Students.Count - 1 >= GetMinStudentsForSemester(sourceCourse.course.Sport, sourceCourse.semester))
                                    {
                                        sourceCourse.course.Students.RemoveAt(studentIndexInSource);
                                        students_in_semester[sourceCourse.semester - 1].Remove(studentId);

                                        targetCourse.course.Students.Add(studentId);
                                        students_in_semester[targetCourse.semester - 1].Add(studentId);

                                        courseMoved = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            } while (courseMoved && iterationCount < maxIterations);



            // For each semester, splits large courses while the semester has fewer courses than
            // NumCoursesPerSemester allows, with at most 19 splits per semester.
            for (int semester = 1; semester <= 4; semester++)
            {
                int splitGuard = 0;
                while (GeneratedCourses.Count(c => c.semester == semester) < Settings.Instance.NumCoursesPerSemester[semester - 1])
                {
                    splitGuard++;
                    if (splitGuard >= 20) break;

                    // Candidate: a course in this semester with at least twice its semester
                    // minimum, whose sport may still have another course in this semester under
                    // Sport.Semester; the largest such course is split.
                    var crowd = GeneratedCourses
                        .Where(c => c.semester == semester)
                        .Where(c => c.course.Students.Count >= GetMinStudentsForSemester(c.course.Sport, c.semester) * 2)
                        .Where(c =>
                        {
                            int existing = GeneratedCourses.Count(g => g.semester == semester && g.course.Sport.Name == c.course.Sport.Name);
                            int allowed = c.course.Sport.Semester[semester - 1];
                            return existing < allowed;
                        })
                        .OrderByDescending(c => c.course.Students.Count)
                        .FirstOrDefault();

                    // FirstOrDefault on a tuple sequence yields a default tuple, so a null course
                    // means no candidate is left.
                    if (crowd.course == null) break;

                    var students = crowd.course.Students;
                    int total = students.Count;
                    // Example: 9 students give firstPart 4 and secondPart 5; the IDs at indexes 5
                    // to 8 move to the new course and 5 stay.
                    int firstPart = total / 2;
                    int secondPart = total - firstPart;

                    if (firstPart < GetMinStudentsForSemester(crowd.course.Sport, crowd.semester) ||
                        secondPart < GetMinStudentsForSemester(crowd.course.Sport, crowd.semester))
                        break;

                    var newCourse = new CourseInstance
                    {
                        Sport = crowd.course.Sport,
                        Students = new List<string>()
                    };

                    // The copy is read while the loop removes from the original list.
                    var studentIds = students.ToList();
                    foreach (var id in studentIds.Skip(secondPart).Take(firstPart).ToList())
                    {
                        crowd.course.Students.Remove(id);
                        newCourse.Students.Add(id);
                    }

                    // Both parts stay in the same semester, so students_in_semester needs no
                    // update.
                    GeneratedCourses.Add((semester, newCourse));
                }
            }

            bool changed;
            // Alternates topping up existing courses and opening new ones for leftover pending
            // students until a full pass changes nothing.
            do
            {
                changed = FinishConstruction();

                foreach (var item in initial_sportlist)
                {
                    if (RetryOrCreateCourse(item.Item1, item.Item2))
                        changed = true;
                }
            } while (changed);


            // Tries to fill empty semesters by shifting a student's course into a gap.
            DeterminewhichStudentsNeedToBeMoved();


            // Students who selected at least four names but hold fewer than four courses get their
            // whole plan recomputed by exhaustive search.
            foreach (var student in Settings.Instance.Students)
            {
                if (student.SelectedCourseNames.Count < 4) continue;

                var currentAssignments = GetCoursesOfStudent(student.ID);
                int assignedCount = currentAssignments.Count(a => a.HasValue);
                if (assignedCount >= 4) continue;

                // Removes the student everywhere first, so the courses they leave count as having
                // room when candidates are built.
                foreach (var assignment in currentAssignments)
                {
                    if (assignment.HasValue)
                    {
                        assignment.Value.course.Students.Remove(student.ID);
                        students_in_semester[assignment.Value.semester - 1].Remove(student.ID);
                    }
                }

                List<Sport> desiredSports = student.SelectedCourseNames
                    .Select(selectedCourseName => ResolveSportFromCourseName(selectedCourseName))
                    .Where(sport => sport != null)
                    .DistinctBy(sport => sport.Name)
                    .ToList();

                // Per semester: courses of wanted sports with room, plus a leading default entry
                // that stands for leaving that semester empty.
                var candidates = new List<(int semester, CourseInstance course)>[4];
                for (int semesterIndex = 0; semesterIndex < 4; semesterIndex++)
                {
                    candidates[semesterIndex] = GeneratedCourses
                        .Where(c => c.semester == semesterIndex + 1)
                        .Where(c => c.course.Students.Count < c.course.Sport.MaxStudents)
                        .Where(c => desiredSports.Any(ds => ds.Name == c.course.Sport.Name))
                        .ToList();
                    candidates[semesterIndex].Insert(0, default);
                }

                // If no combination fills more semesters than before, the original assignments are
                // re-added below, so the number of assigned semesters never drops.
                var bestAssignments = currentAssignments;
                int bestCount = assignedCount;

                // How often each sport may be used: the number of selected names that resolve to
                // it, so selecting two names of one sport allows it in two semesters.
                Dictionary<string, int> selectionLimits = student.SelectedCourseNames
                    .Select(selectedCourseName => ResolveSportFromCourseName(selectedCourseName))
                    .Where(sport => sport != null)
                    .GroupBy(sport => sport.Name)
                    .ToDictionary(g => g.Key, g => g.Count());

                // Tries every combination, (n1+1)(n2+1)(n3+1)(n4+1) of them for ni candidates per
                // semester; 3 candidates in each semester give 256 checks.
                for (int first = 0; first < candidates[0].Count; first++)
                {
                    for (int second = 0; second < candidates[1].Count; second++)
                    {
                        for (int third = 0; third < candidates[2].Count; third++)
                        {
                            for (int fourth = 0; fourth < candidates[3].Count; fourth++)
                            {
                                // Entries with a null course are the empty choice and become unset
                                // slots in combination.
                                var picked = new[] { candidates[0][first], candidates[1][second], candidates[2][third], candidates[3][fourth] };
                                var combination = new (int semester, CourseInstance course)?[4];
                                for (int k = 0; k < 4; k++)
                                {
                                    if (picked[k].course != null)
                                        combination[k] = picked[k];
                                }

                                bool valid = true;
                                var usedPerSport = new Dictionary<string, int>();
                                for (int k = 0; k < 4; k++)
                                {
                                    if (!combination[k].HasValue) continue;

                                    string sportName = combination[k].Value.course.Sport.Name;
                                    usedPerSport.TryGetValue(sportName, out int used);
                                    // Rejects a combination that uses a sport more often than the
                                    // student selected it.
                                    if (used >= selectionLimits.GetValueOrDefault(sportName, 0))
                                    {
                                        valid = false;
                                        break;
                                    }
                                    usedPerSport[sportName] = used + 1;
                                }

                                if (!valid) continue;

                                int filled = combination.Count(c => c.HasValue);
                                // Strictly greater, so the first combination found with the
                                // highest count is kept.
                                if (filled > bestCount)
                                {
                                    bestCount = filled;
                                    bestAssignments = combination;
                                }
                            }
                        }
                    }
                }

                foreach (var assignment in bestAssignments)
                {
                    if (assignment.HasValue)
                    {
                        assignment.Value.course.Students.Add(student.ID);
                        students_in_semester[assignment.Value.semester - 1].Add(student.ID);
                    }
                }
            }

            // Evens out courses of the same sport inside one semester.
            BalanceCoursesBetweenSameSportAndSemester();


            // Counts, per sport and semester, distinct pending students with no course in that
            // semester; a student missing in two semesters counts twice toward totalRemaining.
            int totalRemaining = 0;
            foreach (var sd in initial_sportlist)
            {
                int[] remainingPerSemester = new int[4];

                foreach (var sport in sd.Item2.Distinct())
                {
                    for (int s = 0; s < 4; s++)
                    {
                        if (!students_in_semester[s].Contains(sport))
                        {
                            remainingPerSemester[s]++;
                            totalRemaining++;
                        }
                    }
                }

                // The first number is the raw pending count, which can hold duplicate IDs, while
                // the bracketed ones are per-semester counts of distinct IDs.
                MainWindow.Instance.TbResultTextout.Text += $"{sd.Item1}: {sd.Item2.Count} remaining ({remainingPerSemester[0]},{remainingPerSemester[1]},{remainingPerSemester[2]},{remainingPerSemester[3]})\n";
            }
            MainWindow.Instance.TbResultTextout.Text += $"\n total remaining: {totalRemaining}";

            // Runs after the report, so its placements are not in the numbers above.
            TryFixingUnselectedInSemester();

            ReloadResult();

            // Repeats until no group of same semester and sport has two courses differing by more
            // than one student. Each move takes the last student of the fullest course into the
            // lightest course that still has room, only if the fullest keeps its semester minimum;
            // after a move the grouping restarts. The semester stays the same, so
            // students_in_semester needs no update.
            void BalanceCoursesBetweenSameSportAndSemester()
            {
                bool moved;
                do
                {
                    moved = false;
                    foreach (var sportSemester in GeneratedCourses.GroupBy(c => (c.semester, c.course.Sport.Name)).Where(g => g.Count() > 1))
                    {
                        var courses = sportSemester.OrderBy(c => c.course.Students.Count).ToList();
                        for (int i = courses.Count - 1; i > 0; i--)
                        {
                            var fullest = courses[i];
                            for (int j = 0; j < i; j++)
                            {
                                var lighter = courses[j];
                                // Courses are sorted by size, so once the lightest one is within
                                // one student of the fullest, heavier ones are too.
                                if (fullest.course.Students.Count <= lighter.course.Students.Count + 1)
                                    break;
                                if (lighter.course.Students.Count >= lighter.course.Sport.MaxStudents)
                                    continue;
                                if (fullest.course.Students.Count - 1 < GetMinStudentsForSemester(fullest.course.Sport, fullest.semester))
                                    continue;
                                string student = fullest.course.Students[^1];
                                fullest.course.Students.RemoveAt(fullest.course.Students.Count - 1);
                                lighter.course.Students.Add(student);
                                moved = true;
                                break;
                            }
                            if (moved) break;
                        }
                        if (moved) break;
                    }
                } while (moved);
            }

            // Picks a semester for a new course of sp: the sport must be offered there, be below
            // its course cap in Sport.Semester, the semester below NumCoursesPerSemester, and
            // enough distinct interested students must still be free there. Most free students
            // wins, ties go to fewer courses, then the earlier semester; 0 means none fits.
            // Example: 8 free in semester 1 with 3 courses and 8 free in semester 2 with 2 courses
            // picks semester 2.
            int CalculateSemester(Sport sp, List<string> interestedStudents)
            {
                int[] coursesPerSemester = new int[4];
                foreach (var course in GeneratedCourses)
                {
                    coursesPerSemester[course.semester - 1]++;
                }

                int bestSemester = 0;
                int bestCourseCount = int.MaxValue;
                int bestStudentCount = -1;

                for (int i = 0; i <= 3; i++)
                {
                    if (sp.Semester[i] == 0) continue;
                    int semesterNumber = i + 1;

                    int existingSemesterOfSport = GeneratedCourses.Count(g => g.semester == semesterNumber && g.course.Sport.Name == sp.Name);
                    if (existingSemesterOfSport >= sp.Semester[i]) continue;
                    if (coursesPerSemester[i] >= Settings.Instance.NumCoursesPerSemester[i]) continue;

                    int availableStudents = interestedStudents.Distinct().Count(studentId => !students_in_semester[i].Contains(studentId));
                    if (availableStudents < GetMinStudentsForSemester(sp, semesterNumber)) continue;

                    if (availableStudents > bestStudentCount || (availableStudents == bestStudentCount && (coursesPerSemester[i] < bestCourseCount || (coursesPerSemester[i] == bestCourseCount && semesterNumber < bestSemester))))
                    {
                        bestStudentCount = availableStudents;
                        bestCourseCount = coursesPerSemester[i];
                        bestSemester = semesterNumber;
                    }
                }

                return bestSemester;
            }

            // Opens at most one new course for sport, in the first semester that has room, using
            // pending students free there and, if needed, students borrowed from this sport's
            // courses in other semesters. Returns true when a course was created.
            bool RetryOrCreateCourse(Sport sport, List<string> remainingStudents)
            {
                if (remainingStudents.Count == 0)
                    return false;

                for (int semester = 1; semester <= 4; semester++)
                {
                    int semesterIndex = semester - 1;
                    if (sport.Semester[semesterIndex] == 0) continue;
                    if (GeneratedCourses.Count(c => c.semester == semester && c.course.Sport.Name == sport.Name) >= sport.Semester[semesterIndex]) continue;
                    if (GeneratedCourses.Count(c => c.semester == semester) >= Settings.Instance.NumCoursesPerSemester[semester - 1]) continue;

                    var availableStudents = remainingStudents.Distinct().Where(studentId => !students_in_semester[semesterIndex].Contains(studentId)).ToList();
                    var borrowedStudents = new List<((int semester, CourseInstance course) course, string studentId)>();

                    foreach (var sourceCourse in GeneratedCourses
                        .Where(c => c.course.Sport.Name == sport.Name && c.semester != semester)
                        .OrderByDescending(c => c.course.Students.Count))
                    {
                        // A source course lends only what it holds above its own semester minimum;
                        // 10 students with minimum 6 lend up to 4.
                        int excessStudents = sourceCourse.course.Students.Count - GetMinStudentsForSemester(sport, sourceCourse.semester);
                        if (excessStudents <= 0) continue;

                        foreach (var studentId in sourceCourse.course.Students.ToList())
                        {
                            if (excessStudents <= 0) break;
                            if (students_in_semester[semesterIndex].Contains(studentId)) continue;
                            borrowedStudents.Add((sourceCourse, studentId));
                            excessStudents--;
                        }
                    }

                    int usableStudentCount = availableStudents.Count + borrowedStudents.Count;
                    int minRequired = GetMinStudentsForSemester(sport, semester);
                    if (usableStudentCount < minRequired) continue;

                    var newCourse = new CourseInstance
                    {
                        Sport = sport,
                        Students = new List<string>()
                    };

                    // Pending students go in first; borrowed ones fill whatever room remains up to
                    // MaxStudents, even past the minimum.
                    foreach (var studentId in availableStudents)
                    {
                        if (newCourse.Students.Count >= sport.MaxStudents) break;
                        newCourse.Students.Add(studentId);
                    }

                    var takenStudents = new List<((int semester, CourseInstance course) course, string studentId)>();
                    foreach (var borrowed in borrowedStudents)
                    {
                        if (newCourse.Students.Count >= sport.MaxStudents) break;
                        if (newCourse.Students.Contains(borrowed.studentId)) continue;

                        takenStudents.Add(borrowed);
                        newCourse.Students.Add(borrowed.studentId);
                    }

                    // Checked again because MaxStudents and skipped duplicates can leave fewer
                    // students than counted above. The borrowed students then keep their courses.
                    if (newCourse.Students.Count < minRequired)
                        continue;

                    // A borrowed student leaves a course in another semester, so that semester
                    // becomes empty for them unless a later stage fills it.
                    foreach (var borrowed in takenStudents)
                    {
                        borrowed.course.course.Students.Remove(borrowed.studentId);
                        students_in_semester[borrowed.course.semester - 1].Remove(borrowed.studentId);
                    }

                    // Remove drops only the first matching pending entry; an ID with no pending
                    // entry leaves the list unchanged.
                    foreach (var studentId in newCourse.Students)
                    {
                        remainingStudents.Remove(studentId);
                        students_in_semester[semesterIndex].Add(studentId);
                    }
                    GeneratedCourses.Add((semester, newCourse));
                    return true;
                }

                return false;
            }

            // Runs TryFixOneStudent for every student, repeating while any student changed, up to
            // 20 passes.
            void DeterminewhichStudentsNeedToBeMoved()
            {
                bool moved;
                int guard = 0;
                do
                {
                    moved = false;
                    guard++;
                    foreach (var student in Settings.Instance.Students)
                    {
                        if (TryFixOneStudent(student))
                            moved = true;
                    }
                } while (moved && guard < 20);
            }

            // Fills one empty semester by shifting a course: for a wanted sport the student does
            // not hold, find a semester where the student has some course and the wanted sport has
            // a course with room. If the current sport has a course with room in an empty
            // semester, the student moves there and joins the wanted sport in the freed semester.
            // Example: Football in semester 2, nothing in semester 3, Tennis wanted: Football
            // moves to semester 3 and Tennis is taken in semester 2.
            bool TryFixOneStudent(Student student)
            {
                var assignments = GetCoursesOfStudent(student.ID);
                if (assignments.All(a => a.HasValue)) return false;

                var missingSemesters = Enumerable.Range(0, 4)
                    .Where(i => !assignments[i].HasValue)
                    .Select(i => i + 1)
                    .ToList();
                if (missingSemesters.Count == 0) return false;

                var assignedSports = assignments
                    .Where(a => a.HasValue)
                    .Select(a => a.Value.course.Sport.Name)
                    .ToHashSet();

                var desiredSports = student.SelectedCourseNames
                    .Select(selectedCourseName => ResolveSportFromCourseName(selectedCourseName))
                    .Where(sport => sport != null)
                    .DistinctBy(sport => sport.Name)
                    .Where(sport => !assignedSports.Contains(sport.Name))
                    .ToList();

                foreach (var desiredSport in desiredSports)
                {
                    for (int sourceSemester = 1; sourceSemester <= 4; sourceSemester++)
                    {
                        var sourceSemesterAssignment = assignments[sourceSemester - 1];
                        if (!sourceSemesterAssignment.HasValue)
                            continue;

                        var currentCourseValue = sourceSemesterAssignment.Value;
                        var sourceReplacement = GeneratedCourses.FirstOrDefault(course =>
                            course.semester == sourceSemester &&
                            course.course.Sport.Name == desiredSport.Name &&
                            course.course.Students.Count < course.course.Sport.MaxStudents);

                        if (sourceReplacement.course == null) continue;

                        foreach (var targetSemester in missingSemesters)
                        {
                            var targetCourse = GeneratedCourses.FirstOrDefault(course =>
                                course.semester == targetSemester &&
                                course.course.Sport.Name == currentCourseValue.course.Sport.Name &&
                                course.course.Students.Count < course.course.Sport.MaxStudents);

                            // CanMoveCourse also requires the old course to keep its semester
                            // minimum after the student leaves.
                            if (targetCourse.course == null || !CanMoveCourse(student.ID, currentCourseValue, targetCourse))
                                continue;

                            currentCourseValue.course.Students.Remove(student.ID);
                            students_in_semester[sourceSemester - 1].Remove(student.ID);

                            targetCourse.course.Students.Add(student.ID);
                            students_in_semester[targetSemester - 1].Add(student.ID);

                            // The student is removed from and re-added to the sourceSemester
                            // placement list, so they stay placed there in the new course.
                            sourceReplacement.course.Students.Add(student.ID);
                            students_in_semester[sourceSemester - 1].Add(student.ID);
                            return true;
                        }
                    }
                }

                return false;
            }

            // Single pass over students with at least one selection and no semester-1 course,
            // trying to give each one a first-semester course.
            bool TryFixingUnselectedInSemester()
            {
                bool moved = false;

                foreach (var student in Settings.Instance.Students)
                {
                    if (student.SelectedCourseNames.Count == 0) continue;

                    var assignments = GetCoursesOfStudent(student.ID);

                    if (assignments[0].HasValue) continue;

                    if (TryAssignUnselectedFirstSemesterCourse(student))
                        moved = true;
                }

                return moved;
            }

            // Tries each selected sport offered in semester 1: join a semester-1 course with room,
            // otherwise swap with a member who can move to a same-sport course with room in a
            // semester where they have nothing. The swap keeps the course size, and the other
            // student is left without a semester-1 course.
            bool TryAssignUnselectedFirstSemesterCourse(Student student)
            {
                foreach (var desiredSport in student.SelectedCourseNames
                    .Select(selectedCourseName => ResolveSportFromCourseName(selectedCourseName))
                    .Where(sport => sport != null && sport.Semester[0] != 0)
                    .DistinctBy(sport => sport.Name)
                    .ToList())
                {
                    var directTarget = GeneratedCourses.FirstOrDefault(c => c.semester == 1 && c.course.Sport.Name == desiredSport.Name && c.course.Students.Count < c.course.Sport.MaxStudents);
                    if (directTarget.course != null)
                    {
                        directTarget.course.Students.Add(student.ID);
                        students_in_semester[0].Add(student.ID);
                        return true;
                    }

                    // Reached only when every semester-1 course of this sport is full or none
                    // exists.
                    foreach (var currentFirstSemesterCourse in GeneratedCourses.Where(c => c.semester == 1 && c.course.Sport.Name == desiredSport.Name).ToList())
                    {
                        // The semester-1 minimum equals MinStudents, at least 1.
                        if (currentFirstSemesterCourse.course.Students.Count <= GetMinStudentsForSemester(desiredSport, 1))
                            continue;

                        foreach (var otherStudent in currentFirstSemesterCourse.course.Students.ToList())
                        {
                            if (otherStudent == student.ID) continue;

                            var alternativeCourse = GeneratedCourses.FirstOrDefault(c =>
                                c.semester != 1
                                && c.course.Sport.Name == desiredSport.Name
                                && c.course.Students.Count < c.course.Sport.MaxStudents
                                && !students_in_semester[c.semester - 1].Contains(otherStudent));

                            if (alternativeCourse.course == null)
                                continue;

                            currentFirstSemesterCourse.course.Students.Remove(otherStudent);
                            students_in_semester[0].Remove(otherStudent);

                            alternativeCourse.course.Students.Add(otherStudent);
                            students_in_semester[alternativeCourse.semester - 1].Add(otherStudent);

                            currentFirstSemesterCourse.course.Students.Add(student.ID);
                            students_in_semester[0].Add(student.ID);

                            return true;
                        }
                    }
                }

                return false;
            }

            // Tops up existing courses from each sport's pending list, smallest courses first, up
            // to MaxStudents, skipping students already placed in that semester. Returns true if
            // anyone was placed.
            bool FinishConstruction()
            {
                bool addedStudents = false;

                foreach (var item in initial_sportlist)
                {
                    if (item.Item2.Count == 0) continue;

                    foreach (var course in GeneratedCourses
                        .Where(ci => ci.course.Sport.Name == item.Item1.Name)
                        .OrderBy(ci => ci.course.Students.Count))
                    {
                        int semester = course.semester;
                        List<string> added = new List<string>();

                        foreach (var studentId in item.Item2)
                        {
                            if (course.course.Students.Count >= course.course.Sport.MaxStudents) break;
                            if (students_in_semester[semester - 1].Contains(studentId)) continue;

                            course.course.Students.Add(studentId);
                            students_in_semester[semester - 1].Add(studentId);
                            added.Add(studentId);
                        }

                        foreach (var studentId in added)
                        {
                            // Removes one occurrence per placement, so a duplicated pending ID
                            // leaves a copy behind.
                            item.Item2.Remove(studentId);
                            addedStudents = true;
                        }
                    }
                }

                return addedStudents;
            }

            // Ends the opening phase when GeneratedCourses reaches the allowed total of all four
            // semesters, when no sport has MinStudents pending, or on the 20th call; each call
            // also advances globalCount.
            bool Termination()
            {
                globalCount++;

                int totalCourses = Settings.Instance.NumCoursesPerSemester[0] + Settings.Instance.NumCoursesPerSemester[1] + Settings.Instance.NumCoursesPerSemester[2] + Settings.Instance.NumCoursesPerSemester[3];
                if (GeneratedCourses.Count >= totalCourses) return true;

                int sportsWithTooFewStudents = 0;
                foreach (var sd in initial_sportlist)
                {
                    if (sd.Item2.Count < sd.Item1.MinStudents)
                        sportsWithTooFewStudents++;
                }
                if (sportsWithTooFewStudents >= initial_sportlist.Count) return true;

                if (globalCount >= 20) return true;

                return false;
            }
        }

        /// <summary>
        /// Writes the validation outcome to TbResultLog, then resets every student's Result to four
        /// null entries and writes each course's sport name into the semester slot of its members.
        /// If a student sits in two courses of one semester, the later course in the list wins.
        /// </summary>
        public static void ReloadResult()
        {
            var validationErrors = ValidateCourses(GeneratedCourses);
            if (validationErrors.Count == 0)
            {
                MainWindow.Instance.TbResultLog.Text = "--- Alle generierten Kursen erfüllen die gegebenen Voraussetzungen ---";
            }
            else
            {
                MainWindow.Instance.TbResultLog.Text = "--- Bei der Generierung sind folgende Fehler aufgetreten: ---\n\n";
                foreach (var err in validationErrors)
                    MainWindow.Instance.TbResultLog.Text += err + "\n";
            }


            foreach (Student s in Settings.Instance.Students)
                s.Result = new string[4];

            foreach (var item in GeneratedCourses)
                foreach (var student in Settings.Instance.Students)
                {
                    if (item.course.Students.Contains(student.ID))
                    {
                        student.Result[item.semester - 1] = item.course.Sport.Name;
                    }
                }
        }

        /// <summary>
        /// Erstellt den Text für die reine Statistik.
        /// </summary>
        public static string GenerateStatistics()
        {
            // Sortieren für Lesbarkeit
            GeneratedCourses.Sort((x, y) => x.semester.CompareTo(y.semester));
            // The sort above reorders the shared GeneratedCourses list in place, and List.Sort is
            // not stable, so courses of one semester may change their order.
            string msg = $"Generierte Kurse: {GeneratedCourses.Count}\n\n";

            foreach (var item in GeneratedCourses)
            {
                msg += $"Sem. {item.semester}: {item.course.Sport.Name} ({item.course.Students.Count} SuS)\n";
            }
            return msg;
        }

        /// <summary>
        /// Prüft, ob die übergebene Liste von generierten Kursen alle definierten Regeln erfüllt.
        /// Gibt eine Liste von Fehler-Strings zurück (leer = alles OK).
        /// </summary>
        public static List<string> ValidateCourses(List<(int semester, CourseInstance course)> courses)
        {
            // Each rule adds one message per violation it finds, so one problem can appear several
            // times; a student listed three times in one course gives three duplicate messages,
            // one per pair.
            List<string> errors = new List<string>();

            // 1. Kurs-Parameter prüfen (Min, Max, Semester-Verfügbarkeit)
            foreach (var (semester, course) in courses)
            {
                var sport = course.Sport;

                // Minimale Anzahl
                if (course.Students.Count < sport.MinStudents)
                    errors.Add($"[Min] {sport.Name} (Sem {semester}): {course.Students.Count} < {sport.MinStudents}");

                // Maximale Anzahl
                if (course.Students.Count > sport.MaxStudents)
                    errors.Add($"[Max] {sport.Name} (Sem {semester}): {course.Students.Count} > {sport.MaxStudents}");

                // Findet in diesem Semester statt? (Array Index 0-3, Semester 1-4)
                if (sport.Semester[semester - 1] == 0)
                    errors.Add($"[Semester] {sport.Name} darf nicht in Semester {semester} stattfinden");

                // Kurs-interne Duplikate prüfen
                for (int i = 0; i < course.Students.Count; i++)
                    for (int j = i + 1; j < course.Students.Count; j++)
                        if (course.Students[i] == course.Students[j])
                            errors.Add($"[Kurs-Duplikat] {course.Students[i]} mehrfach in {sport.Name} (Sem {semester})");
            }

            // 2. Schüler-Verteilung prüfen (Mehrfachzuteilung im selben Semester)
            for (int s = 1; s <= 4; s++)
            {
                // The first occurrence of an ID in a semester is recorded; each further occurrence
                // adds one message.
                List<string> studentsInSemester = new List<string>();
                foreach (var (semester, course) in courses)
                {
                    if (semester == s)
                    {
                        foreach (var studentId in course.Students)
                        {
                            bool alreadyInSemester = false;
                            foreach (var sid in studentsInSemester)
                            {
                                if (sid == studentId)
                                {
                                    alreadyInSemester = true;
                                    break;
                                }
                            }
                            if (alreadyInSemester)
                                errors.Add($"[Doppelt] Schüler {studentId} doppelt in Semester {s}");
                            else
                                studentsInSemester.Add(studentId);
                        }
                    }
                }
            }

            // 3. Anzahl Kurse je Sportart und Semester prüfen
            foreach (var (semester, course) in courses)
            {
                // Counted once per course, so a sport over its limit yields the same message for
                // each of its courses in that semester; 3 courses with 2 allowed give 3 messages.
                var sport = course.Sport;
                int count = 0;
                foreach (var (semester2, course2) in courses)
                {
                    if (semester2 == semester && course2.Sport.Name == sport.Name)
                        count++;
                }
                int maxAllowed = sport.Semester[semester - 1];
                if (count > maxAllowed)
                {
                    errors.Add($"[Sport-Semester] {sport.Name} in Sem {semester}: {count} Kurse > erlaubt {maxAllowed}");
                }
            }

            return errors;
        }

        /// <summary>
        /// Semesters 3 and 4 need two students fewer, never below 1: MinStudents 8 gives 8, 8, 6,
        /// 6, and MinStudents 2 gives 1 in semesters 3 and 4.
        /// </summary>
        internal static int GetMinStudentsForSemester(Sport sport, int semester)
        {
            int reduction = semester >= 3 ? 2 : 0;
            return Math.Max(1, sport.MinStudents - reduction);
        }

        /// <summary>
        /// True when the student is in no course of that semester; reads GeneratedCourses directly,
        /// not the placement lists kept in Craft.
        /// </summary>
        internal static bool CanMoveStudentToTargetSemester(int semester, string studentID)
        {
            foreach (var course in GeneratedCourses)
            {
                if (semester != course.semester) continue;
                foreach (var student in course.course.Students)
                {
                    if (student == studentID) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A student may change course only to another semester, when the old course keeps its
        /// semester minimum without them, the new one is below MaxStudents, and they have nothing
        /// in the target semester yet.
        /// </summary>
        internal static bool CanMoveCourse(string studentId, (int semester, CourseInstance course) sourceCourse, (int semester, CourseInstance course) targetCourse)
        {
            if (sourceCourse.semester == targetCourse.semester) return false;

            if (sourceCourse.course.Students.Count - 1 < GetMinStudentsForSemester(sourceCourse.course.Sport, sourceCourse.semester)) return false;

            if (targetCourse.course.Students.Count >= targetCourse.course.Sport.MaxStudents) return false;

            if (!CanMoveStudentToTargetSemester(targetCourse.semester, studentId)) return false;

            return true;
        }


        /// <summary>
        /// Index semester - 1 holds the student's course in that semester or null; if two courses
        /// of one semester contain the student, the later one in GeneratedCourses wins.
        /// </summary>
        internal static (int semester, CourseInstance course)?[] GetCoursesOfStudent(string studentId)
        {
            (int semester, CourseInstance course)?[] coursesOfTheStudent = new (int, CourseInstance)?[4];
            foreach (var course in GeneratedCourses)
            {
                if (course.course.Students.Contains(studentId))
                {
                    coursesOfTheStudent[course.semester - 1] = course;
                }
            }
            return coursesOfTheStudent;
        }

        /// <summary>
        /// One course of a sport with its member IDs; its semester is kept beside it in the
        /// GeneratedCourses tuples.
        /// </summary>
        public class CourseInstance
        {
            public Sport Sport;
            public int Remaining;
            public List<string> Students = new List<string>();
        }
    }
}
