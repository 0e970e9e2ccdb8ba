// Stand-in for MAUI's MessagingCenter, which Microsoft.Maui.Controls 10 made internal: this public type of the same name wins at the call sites; written from the callers in this repository; not MAUI's code.
using CommunityToolkit.Mvvm.Messaging;

namespace Microsoft.Maui.Controls;

/// <summary>
/// A message is its text and the sender's type. Subscribers are held weakly by the messenger and
/// called on the sender's thread.
/// </summary>
public static class MessagingCenter
{
    static readonly WeakReferenceMessenger Messenger = new();

    public static void Send<TSender>(TSender sender, string message) where TSender : class
        => Messenger.Send(new Sent<TSender>(sender), message);

    public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback) where TSender : class
        => Messenger.Register<object, Sent<TSender>, string>(subscriber, message, (r, m) => callback(m.Sender));

    sealed record Sent<TSender>(TSender Sender);
}
