using System.Text.Json;

namespace GenieTake.Core;

/// <summary>Projects, one file each: <c>{folder}/{id}.json</c>. A file that fails to read is set aside (left as it is) rather than deleted. Each one is wrapped with a version number and names the Project inside it; a file that is read back under a different name is set aside too.</summary>
public static class ProjectFiles
{
	/// <summary>The folder's own name.</summary>
	public const string FolderName = "Projects";

	/// <summary>A project file's content: the version it was written as (a file of any other version is set aside) and the Project itself.</summary>
	internal sealed record ProjectFile(int Version, Project? Project);

	/// <summary>
	/// Written into every file, and LoadAll sets aside any file whose version differs from this
	/// one. Raising it makes every existing file unreadable until it is rewritten.
	/// </summary>
	private const int FileVersion = 1;

	/// <summary>Every project under <paramref name="folder"/>, in no particular order, with a plain note for any file that could not be read, was the wrong version, or was named for another project — the folder need not exist yet. Every stored footage path is rebased to wherever these files live now (see <see cref="AppDataFolder.Rebase"/>).</summary>
	public static (List<Project> Projects, List<string> Problems) LoadAll(string folder)
	{
		var projects = new List<Project>();
		var problems = new List<string>();
		if (!Directory.Exists(folder)) return (projects, problems);

		// Only *.json files are read. Each file's name without its extension must equal the
		// Project's Id, which is how PathOf names it.
		foreach (var path in Directory.EnumerateFiles(folder, "*.json"))
		{
			var loaded = JsonFile.Load(path, CoreJson.Default.ProjectFile);
			var name = Path.GetFileNameWithoutExtension(path);
			// The checks run in order: read failure, version, missing Project, Id not matching the
			// file name, blank name. The first one that applies becomes the note.
			var problem = loaded.Ok
				? loaded.Value.Version != FileVersion
					? $"{path} is corrupt: expected version {FileVersion} (a newer GenieTake may have written it). It has been left as it is."
					: loaded.Value.Project is null
						? $"{path} is corrupt: it holds no Project. It has been left as it is."
						: loaded.Value.Project.Id != name
							? $"{path} is corrupt: it holds Project {loaded.Value.Project.Id}, not {name}. It has been left as it is."
							: string.IsNullOrWhiteSpace(loaded.Value.Project.Name)
								? $"{path} is corrupt: the Project has no name. It has been left as it is."
								: null
				: loaded.Error;
			// A file with a problem is skipped and left on disk. Footage paths are rebased only
			// for projects that pass, and a null Footage stays null.
			if (problem is not null) problems.Add(problem);
			else projects.Add(loaded.Value.Project! with { Footage = loaded.Value.Project.Footage?.Select(f => f with { Path = AppDataFolder.Rebase(f.Path) }).ToList() });
		}
		return (projects, problems);
	}

	/// <summary>
	/// The file name comes from project.Id, so what is written here passes LoadAll's name check.
	/// </summary>
	public static Result Save(string folder, Project project) =>
		JsonFile.Save(PathOf(folder, project.Id), new ProjectFile(FileVersion, project), CoreJson.Default.ProjectFile);

	/// <summary>Removes the project's file; a no-longer-existing file is success.</summary>
	public static Result Delete(string folder, string id)
	{
		// File.Delete does not throw for a missing file, so a file that is already gone counts as
		// success.
		try { File.Delete(PathOf(folder, id)); return Result.Success; }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{ return Result.Fail($"Could not delete {PathOf(folder, id)}: {e.Message}"); }
	}

	/// <summary>
	/// The "N" format gives 32 hex digits with no hyphens. Only the first 12 are kept, and they
	/// also become the file name.
	/// </summary>
	public static string NewId() => Guid.NewGuid().ToString("N")[..12];

	private static string PathOf(string folder, string id) => Path.Combine(folder, id + ".json");
}
