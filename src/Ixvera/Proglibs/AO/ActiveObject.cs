using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.AO
	{
	/// <summary>
	/// Runs scheduled actions one at a time, in the order they were scheduled, on a thread of its
	/// own.
	/// </summary>
	public interface IActiveObject
		{
		Task Schedule(Action action);
		IInner<T> CreateInner<T>(T value);
		}

	/// <summary>
	/// A value that only the active object's scheduled work touches.
	/// </summary>
	public interface IInner<T>
		{
		T Value { get; }
		}

	public static class ActiveObjectFactory
		{
		public static IActiveObject CreateActiveObject()
			{
			return new ActiveObject();
			}

		class Inner<T> : IInner<T>
			{
			public T Value { get; set; }
			}

		/// <summary>
		/// The worker is a background thread, so it never holds the process open.
		/// </summary>
		class ActiveObject : IActiveObject
			{
			readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();

			internal ActiveObject()
				{
				var thread = new Thread(() =>
					{
					foreach (var action in mQueue.GetConsumingEnumerable())
						action();
					});
				thread.IsBackground = true;
				thread.Start();
				}

			/// <summary>
			/// The Task completes when the action has run, faulted where it threw; the worker goes
			/// on with the next action. Continuations run off the worker.
			/// </summary>
			public Task Schedule(Action action)
				{
				var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				mQueue.Add(() =>
					{
					try
						{
						action();
						done.SetResult(true);
						}
					catch (Exception e)
						{
						done.SetException(e);
						}
					});
				return done.Task;
				}

			public IInner<T> CreateInner<T>(T value)
				{
				return new Inner<T> { Value = value };
				}
			}
		}
	}
