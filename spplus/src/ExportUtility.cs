/*
 * Writes the current student results, generated courses or sport configuration to files as CSV or
 * indented JSON, overwriting any existing file. The data comes from the Settings singleton and the
 * statically imported GeneratedCourses list. The result JSON uses the same property names that the
 * import code reads back.
 */
using spplus;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static spplus.CourseCrafter;

namespace spplus
{
	public static class ExportUtility
	{
		private sealed class ConfigurationExport
		{
			public List<Sport> Sports { get; set; } = new List<Sport>();
			public int[] NumCoursesPerSemester { get; set; } = System.Array.Empty<int>();
		}

		private sealed class ResultExportEntry
		{
			public int Semester { get; set; }
			public string SportName { get; set; } = string.Empty;
			public List<string> Students { get; set; } = new List<string>();
		}

		public static void ExportToCSV(string filepath)
		{
			const char delimiter = ',';
			// Each row needs student.Result to hold at least four entries, one per semester column
			// after the ID.
			string csv = "SchuelerID" + delimiter + "Sem1" + delimiter
				+ "Sem2" + delimiter + "Sem3" + delimiter+ "Sem4"+ "\n";
			
			foreach(var student in Settings.Instance.Students)
			{
				csv += $"{student.ID}{delimiter}{student.Result[0]}{delimiter}{student.Result[1]}{delimiter}{student.Result[2]}{delimiter}{student.Result[3]}\n";
			}
			
			File.WriteAllText(filepath, csv);
		}

		public static void ExportResultsToJson(string filepath)
		{
			// Each (semester, course) tuple becomes one entry; ToList copies the course's student
			// list into the payload.
			var payload = GeneratedCourses
				.Select(g => new ResultExportEntry
				{
					Semester = g.Item1,
					SportName = g.Item2.Sport.Name,
					Students = g.Item2.Students.ToList()
				})
				.ToList();

			var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
			string json = JsonSerializer.Serialize(payload, jsonOptions);
			File.WriteAllText(filepath, json);
		}

		public static void ExportConfigurationToJson(string filepath)
		{
			// Both lists are assigned by reference and serialized as they stand at this call.
			var config = new ConfigurationExport
			{
				Sports = Settings.Instance.Sports,
				NumCoursesPerSemester = Settings.Instance.NumCoursesPerSemester
			};

			var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
			string json = JsonSerializer.Serialize(config, jsonOptions);
			File.WriteAllText(filepath, json);
		}
	}
}
