namespace Renrebex {
	public static class BuildConfig {
		/// <summary>
		/// True in development (debug) builds, which show the development tools.
		/// </summary>
#if DEBUG
		public const bool IsDevel = true;
#else
		public const bool IsDevel = false;
#endif
	}
}
