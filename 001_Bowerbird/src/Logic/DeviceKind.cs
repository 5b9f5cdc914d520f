/*
 * The kinds of device a history can hold, each with its own icon.
 */
namespace Bowerbird.Logic;

/// <summary>Which icon a device gets; <see cref="DeviceKinds.For"/> picks it.</summary>
public enum DeviceKind { Phone, Tablet, Laptop, Desktop, Other }
