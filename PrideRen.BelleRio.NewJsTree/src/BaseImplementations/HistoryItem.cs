/*
 * Holds the Object and Activator pair that BaseContext.PushNewContext stacks and PopContext
 * restores; only the constructor sets it.
 */
namespace PrideRen.BelleRio.NewJsTree.BaseImplementations
{
	internal class HistoryItem
	{
		public HistoryItem(object objectToSave, object activatorToSave)
		{
			SavedObject = objectToSave;
			SavedActivator = activatorToSave;
		}


		public object SavedObject
		{
			get;
			private set;
		}


		public object SavedActivator
		{
			get;
			private set;
		}
	}
}
