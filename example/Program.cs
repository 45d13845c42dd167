/*
 * Wires the library into a web host: registers its services and the job class, adds one scheduler
 * for the PLC given in the Plc configuration section, and gives it two jobs before the host runs.
 */
using S7.DataLink.Core;
using S7.DataLink.Core.Interfaces;
using S7.DataLink.Example;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddS7DataLink();
builder.Services.AddTransient<WritePointJob>();

var app = builder.Build();
app.UseS7DataLink();

var plc = app.Configuration.GetSection("Plc");
var scheduler = app.Services.GetRequiredService<IDataSchedulerManager>()
    .AddScheduler(new DataSchedulerConfig("example", plc["Host"]!, 100)
    {
        Port = plc.GetValue<int>("Port"),
        ReconnectDelay = TimeSpan.FromSeconds(5)
    });

scheduler.AddDataJob(DataJobBuilder.Create<WritePointJob>("interval")
    .WithInterval(1000)
    .UseData("Address", plc["IntervalAddress"]!)
    .UseData("Value", 1234)
    .Build());

// The anonymous object's Address and Value names match the fields that WritePointJob reads.
scheduler.AddDataJob(DataJobBuilder.Create<WritePointJob>("signal")
    .IsSignal()
    .UseData(new { Address = plc["SignalAddress"], Value = true })
    .Build());

app.Run();
