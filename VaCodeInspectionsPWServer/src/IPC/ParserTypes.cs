using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelvoVan.VaCodeInspections.IPC
{
	/// <summary>Preprocessing and compile settings a parser instance is created with.</summary>
	[DataContract]
	public class CompilationOptions
	{
		/// <summary>';'-separated lists.</summary>
		[DataMember] public string SystemIncludeDirs, UserIncludeDirs, SourceDirs, ForcedIncludes, Defines;
		/// <summary>Extra compiler arguments, ';'-separated.</summary>
		[DataMember] public string Flags;
		[DataMember] public string ProjectDir, stdafx_h, ExtHeader, PlatformToolset, VSVer;
		[DataMember] public bool SuppressErrors, EnableWarnings, EnableProfiling, IsManaged, Is64Bit, CompileAsC, UTF8IfNoBom, ExtensionlessFileIsHeader, DefaultOptions;
		[DataMember] public int CppStd;
		[DataMember] public uint? VSVer_year, VSVer_update;
	}

	/// <summary>What a parse does. The scan sends Check | Fixes | Includes, plus Utf8IfNoBom and NoLocalCache as configured.</summary>
	[Flags]
	public enum ParseFlags
	{
		None = 0,
		Check = 1,
		Fixes = 4,
		Utf8IfNoBom = 8,
		Includes = 16,
		NoLocalCache = 32,
		/// <summary>Only validate the configuration; no filters are sent.</summary>
		ValidateConfig = 64,
		/// <summary>Keep fixes in files that would not be parsed themselves.</summary>
		FixHaltedParseErrors = 128,
	}

	/// <summary>One parse request.</summary>
	[DataContract]
	public class ParseData
	{
		[DataMember] public ParseFlags flags;
		/// <summary>Unsaved buffers: path → content.</summary>
		[DataMember] public Dictionary<string, string> modified_files;
		[DataMember] public string project_dir, checker_filter, warning_filter;
		[DataMember] public Dictionary<string, string> checker_options;
	}

	/// <summary>Outcome of a parse; values below 100 are success.</summary>
	public enum SuccessType
	{
		Success = 0,
		SuccessWithErrors = 1,
		Failed = 100,
		Crashed = 101,
		Cancelled = 102,
	}

	[DataContract]
	public class ParseResultsInfo
	{
		[DataMember] public SuccessType success;
		/// <summary>Absolute paths of the files the parse read.</summary>
		[DataMember] public List<string> included_files;
		[DataMember] public DateTime start_time, end_time;
		[DataMember] public Guid parse_guid;
		[DataMember] public string debug_stdout, debug_yaml, debug_params, debug_stderr;
	}

	[DataContract]
	public class ParseResultsSketch
	{
		[DataMember] public ParseResultsInfo info;
		/// <summary>The request that was parsed.</summary>
		[DataMember] public ParseData data;
		[DataMember] public List<QuickFixSketch> Fixes = new List<QuickFixSketch>();
	}

	[DataContract]
	public class TriggerSpanSketch
	{
		[DataMember] public int start, length, mode;
	}

	[DataContract]
	public class ReplacementSketch
	{
		[DataMember] public string FilePath, ReplacementText;
		[DataMember] public int Offset, Length;
	}

	[DataContract]
	public class QuickFixActionSketch
	{
		[DataMember] public string Title;
		[DataMember] public List<ReplacementSketch> Replacements, Replacements_new;
		/// <summary>Above 0: replacements held by the parser, claimed with ClaimReplacementsNew.</summary>
		[DataMember] public int Replacements_new__token;
	}

	[DataContract]
	public class QuickFixSketch
	{
		[DataMember] public string Filename, CheckName, Tooltip;
		[DataMember] public int TriggerLine;
		[DataMember] public bool Valid;
		[DataMember] public List<QuickFixActionSketch> Actions;
		[DataMember] public TriggerSpanSketch pendingTriggerSpan;
		/// <summary>The results this fix belongs to; not serialized (it would loop).</summary>
		[IgnoreDataMember, Newtonsoft.Json.JsonIgnore] public ParseResultsSketch parent;
	}

	public enum FormatStyle
	{
		LLVM,
		Google,
		Chromium,
		Mozilla,
		WebKit,
		Microsoft,
		File,
	}

	[DataContract]
	public class CheckerInfo
	{
		[DataMember] public string Name, Description;
	}

	/// <summary>A parser instance for one file (see IFileParser2).</summary>
	public interface IFileParser
	{
	}
}

namespace VaCore
{
}
