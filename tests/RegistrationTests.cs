/*
 * Checks, for each of the two controls, that its static RegisterClass writes the COM subkeys under
 * its CLSID key and that UnregisterClass removes them again, both called by reflection with the
 * full hive-prefixed key path.
 */
namespace BelneLia.AURegimePricing.Tests
{
	using System;
	using Microsoft.Win32;
	using Xunit;

	/// <summary>
	/// The COM registration functions of both controls against Mono's registry.
	/// </summary>
	public class RegistrationTests
	{
		[Fact]
		public void RegisterAndUnregisterWriteAndRemoveTheControlKeys()
		{
			foreach (Type oControl in new[] { typeof(RegimesView), typeof(TierRegimesControl) })
			{
				// The registration tool makes the class key and its InprocServer32 before calling in.
				string sClassKey = @"CLSID\{" + oControl.GUID.ToString().ToUpper() + "}";
				Registry.ClassesRoot.CreateSubKey(sClassKey + @"\InprocServer32").Close();
				// The argument carries the HKEY_CLASSES_ROOT prefix, while the test itself reads
				// through Registry.ClassesRoot without it.
				oControl.GetMethod("RegisterClass").Invoke(null, new object[] { @"HKEY_CLASSES_ROOT\" + sClassKey });

				RegistryKey oKey = Registry.ClassesRoot.OpenSubKey(sClassKey);
				Assert.NotNull(oKey.OpenSubKey("Control"));
				Assert.Equal("131457", oKey.OpenSubKey("MiscStatus").GetValue(""));
				// Both controls expect the CodeBase of RegimesView's assembly, so both must live
				// in that one assembly.
				Assert.Equal(typeof(RegimesView).Assembly.CodeBase, oKey.OpenSubKey("InprocServer32").GetValue("CodeBase"));
				Assert.Equal("1.0", oKey.OpenSubKey("Version").GetValue(""));
				Assert.Equal("{A2924479-7CCF-4448-AFE2-478FDB8B971E}", oKey.OpenSubKey("TypeLib").GetValue(""));
				oKey.Close();

				oControl.GetMethod("UnregisterClass").Invoke(null, new object[] { @"HKEY_CLASSES_ROOT\" + sClassKey });
				oKey = Registry.ClassesRoot.OpenSubKey(sClassKey);
				// InprocServer32 is left out of this check.
				foreach (string sSubKey in new[] { "Control", "MiscStatus", "Version", "TypeLib" })
					Assert.Null(oKey.OpenSubKey(sSubKey));
				oKey.Close();
				// Deleting the whole tree, including the InprocServer32 created above, returns the
				// registry to its starting state before the next control runs.
				Registry.ClassesRoot.DeleteSubKeyTree(sClassKey);
			}
		}
	}
}
