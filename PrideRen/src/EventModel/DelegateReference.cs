using System;
using System.Reflection;

namespace PrideRen.EventModel
{
	/// <summary>
	/// Holds a delegate strongly, or as a weak target plus method and delegate type so the
	/// subscriber can still be collected.
	/// </summary>
	public class DelegateReference : IDelegateReference
	{
		private readonly Delegate delegate_;
		private readonly WeakReference weakReference_;
		private readonly MethodInfo method_;
		private readonly Type delegateType_;

		public DelegateReference(Delegate @delegate, bool keepReferenceAlive) {
			// A null delegate is reported as ArgumentException, not ArgumentNullException.
			if (@delegate == null) throw new ArgumentException("delegate");

			if (keepReferenceAlive) {
				// holds target & method via reference
				this.delegate_ = @delegate;
			} else {
				// holds target & method via weak reference
				this.weakReference_ = new WeakReference(@delegate.Target);
				this.method_ = @delegate.Method;
				this.delegateType_ = @delegate.GetType();
			}
		}

		public Delegate Target {
			get {
				if (this.delegate_ != null) {
					return this.delegate_;
				}

				// The delegate is rebuilt on each read and not kept, so only the weak reference
				// holds the target.
				return this.TryGetDelegate();
			}
		}

		private Delegate TryGetDelegate() {
			// Static methods have no target to lose, so they are rebuilt every time.
			if (this.method_.IsStatic) {
				return Delegate.CreateDelegate(this.delegateType_, null, this.method_);
			}

			object target = this.weakReference_.Target;

			if (target != null) {
				return Delegate.CreateDelegate(this.delegateType_, target, this.method_);
			}
			return null;
		}
	}
}
