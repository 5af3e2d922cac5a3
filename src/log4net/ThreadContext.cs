using System.Collections;
using System.Threading;

using log4net.Util;

namespace log4net
{
	/// <summary>
	/// The log4net Thread Context.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The log4net Thread Context consists of a string map <see cref="log4net.ThreadContext.Properties"/> and 
	/// a stack <see cref="log4net.ThreadContext.Stacks"/> for managing
	/// information on a per thread basis for logging.
	/// </para>
	/// </remarks>
	public sealed class ThreadContext
	{
		private ThreadContext()
		{
		}

		/// <summary>
		/// The thread properties map
		/// </summary>
		/// <value>
		/// The thread properties map
		/// </value>
		/// <remarks>
		/// <para>
		/// The thread properties map
		/// </para>
		/// </remarks>
		public static ThreadContextProperties Properties
		{
			get { return s_properties; }
		}

		/// <summary>
		/// The thread stacks
		/// </summary>
		/// <value>
		/// stack map
		/// </value>
		/// <remarks>
		/// <para>
		/// Stack map for thread specific logging context stacks
		/// </para>
		/// </remarks>
		public static ThreadContextStacks Stacks
		{
			get { return s_stacks; }
		}

		/// <summary>
		/// Both maps are created once per process, and the per-thread separation is kept inside
		/// them. The stacks map is built over s_properties, so s_properties must be initialised
		/// first. Static initialisers run in textual order, which this field order relies on.
		/// </summary>
		private static readonly ThreadContextProperties s_properties = new ThreadContextProperties();
		private static readonly ThreadContextStacks s_stacks = new ThreadContextStacks(s_properties);
	}
}
