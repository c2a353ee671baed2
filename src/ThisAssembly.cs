#pragma warning disable
using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Provides compile-time access to various assembly, project, and VCS properties that are defined in this project's MSBuild .props files.
/// </summary>
[ExcludeFromCodeCoverage]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
internal static partial class ThisAssembly {
	/// <summary>
	/// The version of the assembly; like: '1.2'.
	/// </summary>
	internal const string AssemblyVersion = "1.0.0.0";
	/// <summary>
	/// The file version of the assembly; like: '1.2.3.4'.
	/// </summary>
	internal const string AssemblyFileVersion = "1.0.30.19236";
	/// <summary>
	/// The informational version of the assembly; like '1.2.3-beta+gitcommitid'.
	/// </summary>
	internal const string AssemblyInformationalVersion = "1.0.30+4b24713e26";
	/// <summary>
	/// The name of the assembly; like 'MyAssembly'.
	/// </summary>
	internal const string AssemblyName = "Resto.Front.Api.IxteTra";
	/// <summary>
	/// The title set on the assembly; like 'My Assembly'.
	/// </summary>
	internal const string AssemblyTitle = "Resto.Front.Api.IxteTra";
	/// <summary>
	/// The configuration for the assembly; typically 'Debug' or 'Release'; like 'Debug'.
	/// </summary>
	internal const string AssemblyConfiguration = "Release";
	/// <summary>
	/// The Git commit ID (hash) corresponding to this build; like 'deadbeef'.
	/// </summary>
	internal const string GitCommitId = "4b24713e263d19ffff727a7ebff25c39bdeb1f8c";
	/// <summary>
	/// The Git commit date for the <see cref="GitCommitId"/> revision.
	/// </summary>
	internal static readonly DateTime GitCommitDate = new DateTime(639305850000000000L, DateTimeKind.Utc);
	/// <summary>
	/// The Git commit's author date for the <see cref="GitCommitId"/> revision.
	/// </summary>
	internal static readonly DateTime GitCommitAuthorDate = new DateTime(639305850000000000L, DateTimeKind.Utc);
	/// <summary>
	/// A boolean, formatted as <c>True</c> or <c>False</c> indicating whether this is a prerelease build. Like 'True'.
	/// </summary>
	internal const global::System.Boolean IsPrerelease = false;
	/// <summary>
	/// A boolean, formatted as <c>True</c> or <c>False</c> indicating whether this is a public release build. Like 'True'.
	/// </summary>
	internal const global::System.Boolean IsPublicRelease = true;
	/// <summary>
	/// The root namespace of the project; like 'MyRootNamespace'.
	/// </summary>
	internal const string RootNamespace = "Resto.Front.Api.IxteTra";
}
