using System;
using System.Collections;
using log4net.Util;

namespace log4net
{
	/// <summary>
	/// Nested Diagnostic Context operations.
	/// </summary>
	/// <remarks>
	/// Utility class for system-wide Nested Diagnostic Context support.
	/// </remarks>
	/// <remarks>
	/// <para>
	/// The Nested Diagnostic Context is a stack. The <c>Push</c> and <c>Pop</c> 
	/// methods act as push and pop operations on the stack. The <c>Clear</c> method 
	/// empties the entire stack.
	/// </para>
	/// </remarks>
    /// <threadsafety static="true" instance="true" />
	public sealed class NDC
	{
		#region Private Constructors

        // Prevent direct instantiation of a NDC.
		private NDC() {} 

		#endregion Private Constructors

		#region Public Static Properties

		/// <summary>
		/// Gets the current nesting depth of this NDC.
		/// </summary>
		/// <value>The number of elements in the stack.</value>
		/// <remarks>
		/// <para>
		/// Gets the current nesting depth of this NDC.
		/// </para>
		/// <para>
		/// Use this property to get the number of elements in the underlying Stack 
		/// that represents this NDC.
		/// </para>
		/// </remarks>
		public static int Depth
		{
			// All NDC members address the stack stored under the key "NDC", so any other code
			// using that key shares this stack.
			get { return ThreadContext.Stacks["NDC"].Count; }
		}

		#endregion Public Static Properties

		#region Public Static Methods

		/// <summary>
		/// Clears all the contextual information held on the current thread.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Clears the stack of NDC data held on the current thread.
		/// </para>
		/// </remarks>
		public static void Clear()
		{
			ThreadContext.Stacks["NDC"].Clear();
		}

		/// <summary>
		/// Creates a clone of the stack of context information on the current thread.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The results of this method can be passed to the <see cref="Inherit"/> 
		/// method to initialize the context of a new thread with
		/// some existing thread's context information.
		/// </para>
		/// </remarks>
		/// <returns>A clone of the context info for this thread.</returns>
		public static Stack CloneStack()
		{
			// Pass the result to Inherit on a new thread to start that thread with this thread's
			// context.
			return ThreadContext.Stacks["NDC"].InternalStack;
		}

		/// <summary>
		/// Inherits the contextual information from another thread.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This thread will use the context information from the stack
		/// supplied. This can be used to initialize new threads with
		/// the same context as the creating thread. The stack supplied
		/// is used directly by this thread, no copy is made, therefore
		/// passing the result of <see cref="CloneStack"/> directly
		/// to this method without a second <see cref="CloneStack"/> will
		/// cause the thread to use the same object as the creating thread.
		/// </para>
		/// <para>
		/// See the example for the <see cref="CloneStack"/> method.
		/// </para>
		/// </remarks>
		/// <param name="stack">The context info that will be used for this thread.</param>
		public static void Inherit(Stack stack)
		{
			// This replaces the current thread's NDC stack with the given object. What the thread
			// held before is no longer reached through NDC.
			ThreadContext.Stacks["NDC"].InternalStack = stack;
		}

		/// <summary>
		/// Removes the top context from the stack.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Remove the top context from the stack, and return
		/// it to the caller. If the stack is empty then an
		/// empty string (not <c>null</c>) is returned.
		/// </para>
		/// </remarks>
		/// <returns>The message in the context that was removed from the top
		/// of the stack.</returns>
		public static string Pop()
		{
			return ThreadContext.Stacks["NDC"].Pop();
		}

		/// <summary>
		/// Pushes a new context message.
		/// </summary>
		/// <param name="message">The new context message.</param>
		/// <returns>An <see cref="IDisposable"/> that can be used to clean up
		/// the NDC stack.</returns>
		/// <remarks>
		/// <para>
		/// Pushes a new context onto the context stack. An <see cref="IDisposable"/>
		/// is returned that can be used to clean up the context stack. This
		/// can be easily combined with the <c>using</c> keyword to scope the
		/// context.
		/// </para>
		/// </remarks>
		/// <example>Simple example of using the <c>Push</c> method with the <c>using</c> keyword.
		/// <code lang="C#">
		/// using(log4net.NDC.Push("NDC_Message"))
		/// {
		///    log.Warn("This should have an NDC message");
		/// }
		/// </code>
		/// </example>
		public static IDisposable Push(string message)
		{
			// Dispose the result to undo this push. With using, pushes and pops stay balanced even
			// when the block throws.
			return ThreadContext.Stacks["NDC"].Push(message);
		}

    /// <summary>
    /// Remove the stack for this thread
    /// </summary>
    /// <remarks>
    /// <para>
    /// Does nothing.
    /// </para>
    /// </remarks>
    public static void Remove()
    {
    }

		/// <summary>
		/// Forces the stack depth to be at most <paramref name="maxDepth"/>.
		/// </summary>
		/// <param name="maxDepth">The maximum depth of the stack</param>
		/// <remarks>
		/// <para>
		/// Forces the stack depth to be at most <paramref name="maxDepth"/>.
		/// This may truncate the head of the stack.
		/// </para>
		/// </remarks>
		public static void SetMaxDepth(int maxDepth)
		{
			// A negative maxDepth is ignored and leaves the stack as it is.
			if (maxDepth >= 0)
			{
				ThreadContextStack stack = ThreadContext.Stacks["NDC"];
				// Zero empties the stack in one call instead of popping each entry.
				if (maxDepth == 0)
				{
					stack.Clear();
				}
				else
				{
					// Pops from the top, so the newest messages go first and the oldest maxDepth
					// remain. Example: depth 5 with maxDepth 2 pops three entries and keeps the
					// first two pushed.
					while(stack.Count > maxDepth)
					{
                        stack.Pop();
					}
				}
			}
		}

		#endregion Public Static Methods
	}
}
