/*
 * Runs the plug-in against SQL Server the way CAP would. It registers CAP with the connection
 * string from the first argument and creates the tables. It then publishes two messages, marks the
 * first Succeeded and publishes a repeat of it. Last, it stores a received message and, in one
 * committed transaction, checks it and marks it Succeeded.
 */
using System;
using System.Text.Json;
using DotNetCore.CAP;
using DotNetCore.CAP.Models;
using Microsoft.Extensions.DependencyInjection;
using VelraTro.CAP;
using IStorageConnection = VelraTro.CAP.IStorageConnection;
using VelraTro.CAP.Models;

// Does CAP's part: loads the plug-in, creates its tables, then stores and claims messages as CAP would.
var services = new ServiceCollection().AddLogging();
// The connection string comes from the first command-line argument, so starting without one throws
// IndexOutOfRangeException here.
services.AddCap(x => x.UseCapSqlServer(args[0]));
using ServiceProvider provider = services.BuildServiceProvider();
// The tables must exist before any message is published or stored, so this runs first.
await provider.GetRequiredService<IStorage>().InitializeAsync(default);
Console.WriteLine("Tables are ready.");

var publisher = provider.CreateScope().ServiceProvider.GetRequiredService<ICallbackPublisher>();
var storage = provider.GetRequiredService<IStorageConnection>();
Guid batchNo = Guid.NewGuid();
// Ids are the current UTC ticks, pre-incremented per message: from ticks T, first gets T+1, second
// T+2, repeat T+3 and received T+4.
long id = DateTime.UtcNow.Ticks;
// Every package shares one batchNo, so "order 1" with no user gives identical JSON for first and
// repeat, and therefore the same BatchNo and body MD5 in their idempotence.
string Content(string body, string userId = null) => JsonSerializer.Serialize(new CapMessagePackage { BatchNo = batchNo, Body = body, UserId = userId });
CapPublishedMessage Message(string body) => new CapPublishedMessage { Id = ++id, Name = "order.created", Content = Content(body), Added = DateTime.Now, StatusName = StatusName.Scheduled };

CapPublishedMessage first = Message("order 1"), second = Message("order 2"), repeat = Message("order 1");
await publisher.PublishCallbackAsync(first);
await publisher.PublishCallbackAsync(second);
Console.WriteLine($"Published 'order 1' with Id {first.Id} and 'order 2' with Id {second.Id}.");
first.StatusName = StatusName.Succeeded;
using (IStorageTransaction transaction = storage.CreateTransaction())
{
    await transaction.UpdateMessageAsync(first);
}
await publisher.PublishCallbackAsync(repeat);
Console.WriteLine($"'order 1' marked Succeeded; its repeat comes back with Id {repeat.Id}.");

var received = new CapReceivedMessage { Id = ++id, Name = "order.created", Group = "orders", Content = Content("order 1", "user-7"), Added = DateTime.Now, StatusName = StatusName.Scheduled };
storage.StoreReceivedMessage(received);
Console.WriteLine($"Received 'order 1' for user-7, stored with Id {received.Id}.");
using (IStorageTransaction transaction = storage.CreateTransaction())
{
    // The succeeded check runs inside the same transaction as the update, and both take effect
    // with the commit below.
    bool succeeded = await transaction.IsSucceededAsync(received);
    received.StatusName = StatusName.Succeeded;
    await transaction.UpdateMessageAsync(received);
    await transaction.CommitAsync();
    Console.WriteLine($"Claimed it (already succeeded: {succeeded}) and marked it Succeeded.");
}
