using log4net.Util;

namespace log4net
{
	/// <summary>
	/// A MappedDiagnosticContext for managing application-wide diagnostic context data.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The MappedDiagnosticContext (MDC) provides a map that managing application-wide 
	/// diagnostic context data. The MappedDiagnosticContext (MDC) data functions identically to the <see cref="NDC"/>
	/// except that while the NDC is a stack instance the MDC is a map instance.
	/// </para>
	/// <para>
	/// Out of the box, the following data is available in the context for layout or filtering.
	/// <list type="bullet">
	/// <item>
	/// <term>user_name</term>
	/// <description>the Windows user name (this is not available on the compact framework).</description>
	/// </item>
	/// <item>
	/// <term>log4net:HostName</term>
	/// <description>the local host name.</description>
	/// </item>
	/// </list>
	/// For example, to add the user name to each log message, you can insert a 
	/// <c>%property{user_name}</c>
	/// into your pattern. To insert the host name, you can insert a
	/// <c>%property{log4net:HostName}</c>
	/// into your pattern.
	/// </para>
	/// </remarks>
    /// <threadsafety static="true" instance="true" />
	public sealed class MDC
	{
		#region Private Constructors

		/// <summary>
		/// Private Constructor. 
		/// </summary>
		/// <remarks>
		/// <para>
		/// This class has no instances.
		/// </para>
		/// </remarks>
		private MDC()
		{}

		#endregion Private Constructors

		#region Public Static Methods

		/// <summary>
		/// Gets the context value identified by the <paramref name="key" /> parameter.
		/// </summary>
		/// <param name="key">The key to lookup in the MDC.</param>
		/// <returns>The string value held for the key, or a 
		/// <c>null</c> string if no corresponding value is found.</returns>
		/// <remarks><para>
		/// If the key parameter does not look up to a 
		/// previously defined context then null will be returned.
		/// </para></remarks>
		public static string Get(string key)
		{
            // Values are stored as objects in the current thread's properties. A non-string value
            // set elsewhere comes back through ToString, and a missing key gives null.
            object val = ThreadContext.Properties[key];
            return (val == null) ? null : val.ToString();
		}

		/// <summary>
		/// Add a context value identified by the <paramref name="key" /> 
		/// parameter.
		/// </summary>
		/// <param name="key">The key to store the value.</param>
		/// <param name="value">The value to store.</param>
		/// <remarks><para>
		/// Add the <paramref name="value"/> to this MDC using
		/// the specified <paramref name="key"/>.
		/// </para></remarks>
		public static void Set(string key, string value)
		{
			// This writes into the same per-thread map that Get, Remove and Clear read, so a value
			// set on one thread is not seen by Get on another.
			ThreadContext.Properties[key] = value;
		}

		/// <summary>
		/// Removes a context value identified by the <paramref name="key" /> parameter.
		/// </summary>
		/// <param name="key">The key to remove.</param>
		/// <remarks>
		/// <para>
		/// Remove the value identified by the 
		/// <paramref name="key"/> from this MDC.
		/// </para>
		/// </remarks>
		public static void Remove(string key)
		{
			ThreadContext.Properties.Remove(key);
		}


		/// <summary>
		/// Clear all entries in the MDC.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Remove all the entries from this MDC.
		/// </para>
		/// </remarks>
		public static void Clear()
		{
            // This clears every property of the current thread, not only those set through MDC, so
            // values set directly on ThreadContext.Properties are lost as well.
            ThreadContext.Properties.Clear();
		}

		#endregion Public Static Methods
    }
}
