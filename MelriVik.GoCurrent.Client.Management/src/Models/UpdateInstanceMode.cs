namespace MelriVik.GoCurrent.Client.Management.Models {
	/// <summary>
	/// Used by cmdlets.
	/// </summary>
	public enum UpdateInstanceMode {
		/// <summary>
		/// Names must match the engine's UpdateInstanceMode members, because values are converted
		/// by name.
		/// </summary>
		Merge,
		Replace
	}
}
