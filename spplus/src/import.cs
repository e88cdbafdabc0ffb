/*
 * Reads CSV and JSON files back into Student objects and course assignments. Each method reads the
 * whole file, skips rows that don't fit its expected shape and returns what remains. Only the JSON
 * import catches errors, and it turns any failure into an empty list. The JSON entry type mirrors
 * the export's shape, so a saved result file loads back by property name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using spplus;
using System.Text.Json;
using static spplus.CourseCrafter;

namespace spplus
{
	public static class import
	{
		private sealed class ResultImportEntry
		{
			public int Semester { get; set; }
			public string SportName { get; set; } = string.Empty;
			public List<string> Students { get; set; } = new List<string>();
		}

		public static List<Student> ImportStudentsFromFile(string path)
		{
			var sports = new Dictionary<string, (string, List<string>)>();
			var lines = File.ReadLines(path);
			foreach (var line in lines.Skip(1))
			{
				if (string.IsNullOrWhiteSpace(line)) continue;
				var data = line.Split(',');
				if (data.Length < 3)
					continue;
				// Column one holds a name with a trailing parenthesized code, and column three
				// holds the ID. For example, "Volleyball (VB)" gives sport "Volleyball" and code
				// "VB", and "123 (2)" gives ID "123".
				var sportWithKuerzel = data[0].Trim();
				var studentId = data[2].Replace("(2)", "").Replace("(3)", "").Replace("(4)", "").Trim();
				// Extract sport and Kuerzel
				int kuerzelStart = sportWithKuerzel.LastIndexOf('(');
				int kuerzelEnd = sportWithKuerzel.LastIndexOf(')');
				if (kuerzelStart < 0 || kuerzelEnd < 0 || kuerzelEnd <= kuerzelStart)
					continue;
				var sport = sportWithKuerzel.Substring(0, kuerzelStart).Trim();
				var kuerzel = sportWithKuerzel.Substring(kuerzelStart + 1, kuerzelEnd - kuerzelStart - 1).Trim();
				// Rows are grouped by code; the sport name from the first row with a given code is
				// kept for later rows.
				if (!sports.ContainsKey(kuerzel))
					sports[kuerzel] = (sport, new List<string>());
				sports[kuerzel].Item2.Add(studentId);
			}
			var students = new List<Student>();
			foreach (var kvp in sports)
			{
				var (kuerzel, (sportName, ids)) = kvp;
				var student = new Student(kuerzel, sportName, ids);
				students.Add(student);
			}
			return students;
		}

		/// <summary>
		/// Import Results from CSV File with Format:
		/// SchuelerID, Sem1,Sem2,Sem3,Sem4
		/// </summary>
		public static List<Student>? ImportResultFromFile(string path)
		{
			var lines = File.ReadLines(path);
			// IDs compare case-insensitively, and a later row for the same ID replaces the earlier
			// one.
			var results = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

			foreach (var line in lines.Skip(1))
			{
				if (string.IsNullOrWhiteSpace(line)) continue;
				var data = line.Split(',');
				if (data.Length < 5)
					continue;
				var studentId = data[0].Trim();
				results[studentId] = new string[] { data[1].Trim(), data[2].Trim(), data[3].Trim(), data[4].Trim() };
			}

			// Each entry becomes a Student with an empty second argument and an empty list,
			// carrying only its four semester values.
			return results.Select(entry => new Student(entry.Key, string.Empty, new List<string>())
			{
				Result = entry.Value
			}).ToList();
		}

		public static List<(int Semester, CourseInstance Instance)> ImportResultFromJson(string path)
		{
			try
			{
				var json = File.ReadAllText(path);
				var payload = JsonSerializer.Deserialize<List<ResultImportEntry>>(json);
				if (payload == null)
					return new List<(int, CourseInstance)>();

				var imported = new List<(int Semester, CourseInstance Instance)>();

				foreach (var entry in payload)
				{
					if (string.IsNullOrWhiteSpace(entry.SportName))
						continue;

					// Matches a stored sport by its name or any alternative name, ignoring case;
					// entries with no match are dropped.
					var sport = Settings.Instance.Sports.FirstOrDefault(s =>
						string.Equals(s.Name, entry.SportName, StringComparison.OrdinalIgnoreCase) ||
						s.AlternativeNames.Any(a => string.Equals(a, entry.SportName, StringComparison.OrdinalIgnoreCase)));

					if (sport == null)
						continue;

					// Duplicate student IDs within one entry are removed.
					var instance = new CourseInstance
					{
						Sport = sport,
						Students = entry.Students.Distinct().ToList()
					};

					imported.Add((entry.Semester, instance));
				}

				return imported;
			}
			catch
			{
				return new List<(int, CourseInstance)>();
			}
		}
	}
}
