/*
 * Example over the public API. "example <instance ID>" prints the device, its class with that
 * class's present devices, its parent and its children; "example <instance ID> remove" asks for its
 * safe removal.
 */
using System;
using Devices;

if (args.Length == 0)
{
    Console.WriteLine("usage: example <instance ID> [remove]");
    return 2;
}

try
{
    var device = DeviceManager.FromInstanceID(args[0]);
    if (args.Length > 1 && args[1] == "remove")
    {
        device.RequestSafeRemoval();
        Console.WriteLine($"Removed {device.InstanceID}");
        return 0;
    }

    Console.WriteLine(Describe(device));
    Console.WriteLine($"Class: {device.Class?.DisplayName()}");
    foreach (var member in device.Class?.Devices ?? [])
        Console.WriteLine($"  {Describe(member)}");
    Console.WriteLine($"Parent: {(device.Parent is { } parent ? Describe(parent) : "none")}");
    Console.WriteLine("Children:");
    foreach (var child in device.Children)
        Console.WriteLine($"  {Describe(child)}");
    return 0;
}
catch (VetoedException e)
{
    Console.WriteLine($"Removal vetoed: {e.VetoType} by {e.VetoName}");
}
catch (DeviceException e)
{
    Console.WriteLine(e.Message);
}
return 1;

static string Describe(IDevice device) => $"{device.DisplayName()} ({device.InstanceID})";
