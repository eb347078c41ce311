using System;
using PrideRen.EventModel;
using Xunit;

namespace PrideRen.Tests
{
	public class CoreTests
	{
		[Fact]
		public void Placeholder() {
			TestHost.FreshEvents();
			int calls = 0;
			GlobalEvents.GetEvent<MainUpdate>().Subscribe(() => calls++, ThreadOption.UIThread, true);
			GlobalEvents.GetEvent<MainUpdate>().Publish();
			Assert.True(TestHost.Pump(() => calls == 1));
		}
	}
}
