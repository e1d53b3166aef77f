/*
 * Builds a service container from command-line settings, with an SQLite feedback database, a
 * memory cache and the feedback service components. It creates the schema, then takes one
 * application's feedback through save, batch save, paged query, patch, find, filtered list and
 * both deletes, printing each result. The steps must run in this order, because later calls use
 * the ids returned by the two saves.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.ContentService.DB;
using GALREVAN.ContentService.Entities;
using GALREVAN.FeedbackService.Busines;
using GALREVAN.FeedbackService.Busines.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Entities.Enums;

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
var services = new ServiceCollection();
// Reads ConnectionStrings:ContentService from the command line, given for example as
// --ConnectionStrings:ContentService=..., and otherwise uses a feedback.db file in the working
// directory.
services.AddDbContext<ContentServiceDbContext>(options => options.UseSqlite(configuration.GetConnectionString("ContentService") ?? "Data Source=feedback.db"));
services.AddMemoryCache();
// Registered as a singleton, so cached values outlive the per-call scopes below.
services.AddSingleton<ICacheService, MemoryCacheService>();
services.RegisterFeedbackServiceComponents(configuration);
using var provider = services.BuildServiceProvider();
using (var scope = provider.CreateScope())
{
    // The context is scoped, so it is resolved from a short-lived scope just to create the tables
    // from the model.
    scope.ServiceProvider.GetRequiredService<ContentServiceDbContext>().Database.EnsureCreated();
}

var applicationId = Guid.NewGuid();
var actorId = Guid.NewGuid();

// Resolves the service from a new scope on each call, so each call gets its own context; awaiting
// inside the using keeps the scope alive until the call finishes.
async Task<T> Call<T>(Func<IFeedbackService, Task<T>> call)
{
    using var scope = provider.CreateScope();
    return await call(scope.ServiceProvider.GetRequiredService<IFeedbackService>());
}

var first = await Call(s => s.SaveAsync(applicationId, new FeedbackEntity { Subject = "Login fails", Content = "The login page hangs", Username = "ann" }, actorId));
Console.WriteLine($"SaveAsync: {first.Id} {first.Subject}");
// Single throws unless the batch result holds exactly one entity.
var second = (await Call(s => s.SaveAsync(applicationId, new[] { new FeedbackEntity { Subject = "Dark mode", Content = "Please add a dark theme", Username = "bob" } }, actorId))).Single();
Console.WriteLine($"SaveAsync (batch): {second.Id} {second.Subject}");

var page = await Call(s => s.GetAllAsync(applicationId, new FeedbackQueryModel()));
Console.WriteLine($"GetAllAsync: {page.TotalRecords} in all, page {page.CurrentPage} of size {page.PageSize}: {string.Join(", ", page.Content.Select(x => x.Subject))}");

var patched = await Call(s => s.PatchUpdateAsync(applicationId, new FeedbackPatchUpdateRequestModel { Id = first.Id, StatusObj = StatusEnum.Open }, actorId));
Console.WriteLine($"PatchUpdateAsync: {patched.Id} {patched.Subject} {patched.StatusObj}");

var found = await Call(s => s.FindAsync(applicationId, first.Id));
Console.WriteLine($"FindAsync: {found.Id} {found.Subject} {found.StatusObj}");

// ListAllAsync is not awaited; ToList runs inside Call, so the rows are read before the scope and
// its context are disposed.
var listed = await Call(s => Task.FromResult(s.ListAllAsync(applicationId, new FeedbackQueryModel { StatusObjs = new() { StatusEnum.Open } }).ToList()));
Console.WriteLine($"ListAllAsync (Open): {listed.Count}: {string.Join(", ", listed.Select(x => x.Subject))}");

var deleted = await Call(s => s.DeleteAsync(applicationId, first.Id));
Console.WriteLine($"DeleteAsync: {deleted.Id} {deleted.Subject}");

var deletedIds = await Call(s => s.DeleteManyAsync(applicationId, new[] { second.Id }));
Console.WriteLine($"DeleteManyAsync: {string.Join(", ", deletedIds)}");
