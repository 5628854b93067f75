// Stand-in for the CMS that loads the plug-in: starts its modules, updates its database schema,
// routes its protected module, shows the admin page for its connector forms and takes form
// submissions for its connectors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using EPiServer.Framework.Initialization;
using EPiServer.Shell.Modules;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.SchemaUpdater;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

public class Host
{
    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    /// <summary>Settings: --urls, and --Database naming the SQLite file (default host.db).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var engine = new InitializationEngine(builder.Services);
        engine.ConfigureContainer();
        // Connections here are SQLite ones made from the --Database file, while the CMS keeps its
        // database on SQL Server.
        builder.Services.AddSingleton<IDatabaseExecutor>(new DatabaseExecutor(connectionString => new SqliteConnection(connectionString)));
        builder.Services.AddSingleton<ScriptExecutor>();
        var mvc = builder.Services.AddControllersWithViews();
        foreach (var assembly in engine.Modules.Select(m => m.GetType().Assembly).Distinct())
        {
            mvc.AddApplicationPart(assembly);
        }

        var app = builder.Build();
        engine.Initialize(app.Services);
        // Each schema updater that reports a needed update is run on every start with no setting
        // to turn this off, whereas the CMS updates the schema automatically only when its
        // automatic database schema update option is on.
        UpdateSchema(app.Services, new ConnectionStringOptions
        {
            Name = "EPiServerDB",
            ConnectionString = "Data Source=" + (app.Configuration["Database"] ?? "host.db")
        });

        foreach (var module in app.Services.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value.Items)
        {
            // Each protected module is routed at the site root as /{module
            // name}/{controller}/{action}; the CMS serves protected modules under its protected UI
            // path instead.
            app.MapControllerRoute(module.Name, module.Name + "/{controller}/{action}");
        }

        var connectorTypes = engine.Modules.Select(m => m.GetType().Assembly).Distinct().SelectMany(a => a.GetTypes())
            .Where(t => typeof(IMarketingConnector).IsAssignableFrom(t) && t.GetCustomAttribute<ConnectorDefinitionAttribute>() != null).ToList();
        app.MapGet("/", (Guid? instanceId) => Results.Content(AdminPage(app.Services, connectorTypes, instanceId), "text/html"));
        MapForms(app, connectorTypes);
        return app;
    }

    private static void UpdateSchema(IServiceProvider services, ConnectionStringOptions options)
    {
        foreach (var updater in services.GetServices<ISchemaUpdater>())
        {
            var status = updater.GetStatus(new[] { options });
            Console.WriteLine($"Schema {updater.GetType().FullName}: database {status.DatabaseVersion}, application {status.ApplicationRequiredVersion}");
            if (status.IsDatabaseUpdateRequired)
            {
                updater.Update(options);
            }
        }
    }

    /// <summary>
    /// The CMS admin's part: lists the saved connector instances and loads a connector's form,
    /// posting it on Save and showing what comes back.
    /// </summary>
    private static string AdminPage(IServiceProvider services, List<Type> connectorTypes, Guid? instanceId)
    {
        var saved = services.GetRequiredService<IMarketingConnectorManager>().GetAllConnectorCredentials().ToList();
        var current = saved.FirstOrDefault(c => c.ConnectorInstanceId == instanceId);
        var connector = connectorTypes.Select(t => Connector(services, t)).First(c => current == null || c.Id == current.ConnectorId);
        var formUrl = "/" + connector.GetType().GetCustomAttribute<ConnectorDefinitionAttribute>().FormUrl
            + "?connectorId=" + connector.Id + (current != null ? "&instanceId=" + instanceId : string.Empty);
        var list = string.Concat(saved.Select(c => $"<li><a href=\"/?instanceId={c.ConnectorInstanceId}\">{WebUtility.HtmlEncode(c.ConnectorName)}</a></li>"));
        return $@"<!DOCTYPE html>
<html><head><title>Marketing connectors</title></head>
<body>
<ul>{list}<li><a href=""/"">New connector</a></li></ul>
<div id=""connector-form""></div>
<p id=""result""></p>
<script>
fetch('{formUrl}').then(r => r.text()).then(html => {{
  document.getElementById('connector-form').innerHTML = html;
  document.querySelector('.ma-submit-form').addEventListener('click', () => {{
    const form = document.querySelector('#connector-form form');
    fetch(form.action, {{ method: 'POST', body: new FormData(form) }})
      .then(r => r.text().then(text => document.getElementById('result').textContent = r.ok ? 'OK' : text));
  }});
}});
</script>
</body></html>";
    }

    /// <summary>The CMS forms' part: a connector instance's data sources, fields and entities.</summary>
    private static void MapForms(WebApplication app, List<Type> connectorTypes)
    {
        IMarketingConnector ForInstance(Guid instanceId)
        {
            var credentials = app.Services.GetRequiredService<IMarketingConnectorManager>().GetAllConnectorCredentials()
                .First(c => c.ConnectorInstanceId == instanceId);
            var connector = connectorTypes.Select(t => Connector(app.Services, t)).First(c => c.Id == credentials.ConnectorId);
            connector.InstanceId = instanceId;
            return connector;
        }

        Dictionary<string, string> Fields(IFormCollection form) => form.ToDictionary(f => f.Key, f => f.Value.ToString());

        app.MapGet("/forms/{instanceId}/datasources", (Guid instanceId) => ForInstance(instanceId).GetDataSources());
        app.MapGet("/forms/{instanceId}/datasources/{id}/fields", (Guid instanceId, long id) => ForInstance(instanceId).GetDataSourceFields(id));
        app.MapPost("/forms/{instanceId}/datasources/{id}/entities", (Guid instanceId, long id, HttpRequest request) =>
        {
            var connector = ForInstance(instanceId);
            return connector.CreateEntity(connector.GetDataSources().First(d => d.Id == id), Fields(request.Form));
        });
        app.MapGet("/forms/{instanceId}/datasources/{id}/entities/{entityId}", (Guid instanceId, long id, string entityId) =>
        {
            var connector = ForInstance(instanceId);
            return connector.GetEntity(connector.GetDataSources().First(d => d.Id == id), entityId);
        });
        app.MapPost("/forms/{instanceId}/datasources/{id}/entities/{entityId}", (Guid instanceId, long id, string entityId, HttpRequest request) =>
        {
            var connector = ForInstance(instanceId);
            return connector.UpdateEntity(entityId, connector.GetDataSources().First(d => d.Id == id), Fields(request.Form));
        });
    }

    private static IMarketingConnector Connector(IServiceProvider services, Type type)
    {
        return (IMarketingConnector)ActivatorUtilities.CreateInstance(services, type);
    }
}
