/*
 * The library's jobs through its public API, on the cfgmgr32 stand-in serving
 * stubs/cfgmgr32/devices.txt. Removals change that table for the whole run, so each removal test
 * takes devices that no other test reads, and the tests run one at a time.
 */
using System;
using System.Linq;
using Devices;
using Devices.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DeviceTests
{
    private const string Root = @"HTREE\ROOT\0";
    private const string Keyboard = @"ACPI\PNP0303\4&1D5A3B2&0";
    private const string SataController = @"PCI\VEN_8086&DEV_A352\3&11583659&0&B8";
    private const string SataDisk = @"SCSI\DISK&VEN_&PROD_SAMSUNG_SSD_870\4&3B1C2D&0&000000";
    private static readonly Guid KeyboardClass = new("4d36e96b-e325-11ce-bfc1-08002be10318");
    private static readonly Guid KeyboardInterface = new("884b96c3-56ef-11d1-bc8c-00a0c91405dd");

    private static IPhysicalDevice Open(string instanceID) => DeviceManager.FromInstanceID(instanceID);

    private static void AssertGone(string instanceID) =>
        Assert.Equal(CR.NO_SUCH_DEVNODE, Assert.Throws<DeviceException>(() => Open(instanceID).Parent).CR);

    [Fact]
    public void OpensADeviceByInstanceID()
    {
        var keyboard = Open(Keyboard);
        Assert.Equal(Keyboard, keyboard.InstanceID);
        Assert.Equal("Standard PS/2 Keyboard", keyboard.DisplayName());
    }

    [Fact]
    public void ReadsProperties()
    {
        var keyboard = Open(Keyboard);
        Assert.Equal(KeyboardClass, keyboard.Class.ClassGuid);
        Assert.Equal(0x60u, keyboard.Properties.Value<uint?>(PropertyKeys.DEVPKEY_Device_Capabilities));
        Assert.Null(Open(Root).Properties.Value<string>(PropertyKeys.DEVPKEY_NAME));
        Assert.Equal(
            new[] { PropertyKeys.DEVPKEY_Device_InstanceId, PropertyKeys.DEVPKEY_NAME, PropertyKeys.DEVPKEY_Device_ClassGuid, PropertyKeys.DEVPKEY_Device_Capabilities },
            keyboard.Properties.Keys);
    }

    [Fact]
    public void WalksTheTree()
    {
        var controller = Open(SataController);
        Assert.Equal(Root, controller.Parent.InstanceID);
        Assert.Equal(new[] { SataDisk }, controller.Children.Select(child => child.InstanceID));
    }

    [Fact]
    public void ListsThePresentDevicesOfAClass() =>
        Assert.Equal(new[] { Keyboard }, DeviceManager.FromClassGuid(KeyboardClass).Devices.Select(device => device.InstanceID));

    [Fact]
    public void ReadsAClassNameAndKeys()
    {
        var keyboards = DeviceManager.FromClassGuid(KeyboardClass);
        Assert.Equal("Keyboards", keyboards.DisplayName());
        Assert.Equal(new[] { PropertyKeys.DEVPKEY_NAME }, keyboards.Properties.Keys);
    }

    [Fact]
    public void RequestsSafeRemovalFromTheParent()
    {
        Open(@"USBSTOR\DISK&VEN_SANDISK&PROD_ULTRA&REV_1.00\4C530001&0").RequestSafeRemoval();
        AssertGone(@"USB\VID_0781&PID_5581\4C530001");

        var veto = Assert.Throws<VetoedException>(() => Open(SataDisk).RequestSafeRemoval());
        Assert.Equal((CR.REMOVE_VETOED, PNP_VETO_TYPE.OutstandingOpen, @"\Device\HarddiskVolume3"), (veto.CR, veto.VetoType, veto.VetoName));
        Assert.Equal(SataController, Open(SataDisk).Parent.InstanceID);
    }

    [Fact]
    public void RequestsEject()
    {
        Open(@"USB\VID_046D&PID_C52B\5&1F2E3D4C&0&2").RequestEject();
        AssertGone(@"USB\VID_046D&PID_C52B\5&1F2E3D4C&0&2");
        Assert.False(Open(SataController).TryRequestEject());
    }

    [Fact]
    public void QueriesAndRemoves()
    {
        Open(@"USB\VID_046D&PID_085E\5&1F2E3D4C&0&3").QueryAndRemove();
        AssertGone(@"USB\VID_046D&PID_085E\5&1F2E3D4C&0&3");
    }

    [Fact]
    public void FindsAnInterface()
    {
        var keyboard = Open(Keyboard);
        Assert.Equal(@"\\?\ACPI#PNP0303#4&1d5a3b2&0#{884b96c3-56ef-11d1-bc8c-00a0c91405dd}", keyboard.TryGetInterface(KeyboardInterface).Path);
        Assert.Null(keyboard.TryGetInterface(KeyboardClass));
    }

    [Fact]
    public void ComparesDevicesByInstanceIDAndClassesByGuid()
    {
        Assert.Equal(Open(Keyboard), Open(Keyboard.ToLowerInvariant()));
        Assert.Equal(Open(Keyboard).GetHashCode(), Open(Keyboard.ToLowerInvariant()).GetHashCode());
        Assert.NotEqual(Open(Keyboard), Open(Root));
        Assert.Equal(DeviceManager.FromClassGuid(KeyboardClass), Open(Keyboard).Class);
        Assert.NotEqual(DeviceManager.FromClassGuid(KeyboardInterface), Open(Keyboard).Class);
    }

    [Fact]
    public void FailsOnAnUnknownIDAtFirstUse()
    {
        var device = Open(@"NO\SUCH\0");
        Assert.Equal(CR.NO_SUCH_DEVNODE, Assert.Throws<DeviceException>(() => device.DisplayName()).CR);
    }

    [Fact]
    public void StopsAtTheEndsOfTheTree()
    {
        Assert.Empty(Open(Keyboard).Children);
        Assert.Null(Open(Root).Parent);
        Assert.Null(Open(Root).Class);
    }
}
