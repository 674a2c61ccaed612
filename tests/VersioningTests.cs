using QuaviBex;
using Xunit;

namespace RenderBoss.Tests
{
	public class VersioningTests
	{
		// The machines table compares app versions this way, so "1.2.10" is newer than "1.2.9".
		[Fact]
		public void ComparesEachPartAsANumberAndPadsMissingParts()
		{
			Assert.True(Versioning.CompareVersions("1.2.10", "1.2.9") > 0);
			Assert.Equal(0, Versioning.CompareVersions("1.2", "1.2.0"));
			Assert.Equal("1.3", Versioning.GetLatestVersion("1.2.9", "1.3"));
		}
	}
}
