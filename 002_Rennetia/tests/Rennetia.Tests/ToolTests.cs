using System;
using System.Threading;
using System.Threading.Tasks;
using Launcher;
using Xunit;

namespace Rennetia.Tests;

public sealed class ToolTests
{
    sealed class Switch : Tool
    {
        public bool Valid = true, On, Stuck, Broken;

        public override string Name => "Switch";
        public override string Description => "A switch.";
        public override Task InitializeTool() => Task.CompletedTask;
        public override bool CheckValid() => this.Valid;
        public override bool CheckActive() => this.On;
        public override Task Activate() => this.Broken ? throw new InvalidOperationException("dism failed") : Task.FromResult(this.On = !this.Stuck);
        public override Task Deactivate() => Task.FromResult(this.On = false);
    }

    [Fact]
    public void IsActive_runs_Activate_or_Deactivate_and_reads_the_state_again()
    {
        var tool = new Switch();
        tool.Initialize();

        tool.IsActive = true;
        Assert.True(tool.On && tool.IsActive && !tool.IsWorking);
        tool.IsActive = false;
        Assert.False(tool.On || tool.IsActive);

        tool.Stuck = true;
        tool.IsActive = true;
        Assert.False(tool.IsActive);
    }

    /// <summary>Like the window's dispatcher: what an async void step throws is posted here, where App shows it.</summary>
    sealed class Dispatcher : SynchronizationContext
    {
        public Exception Shown;

        public override void Post(SendOrPostCallback d, object state)
        {
            try { d(state); } catch (Exception e) { this.Shown = e; }
        }
    }

    [Fact]
    public void A_failing_step_ends_the_work_reads_the_state_again_and_reaches_the_app()
    {
        var app = new Dispatcher();
        SynchronizationContext.SetSynchronizationContext(app);
        var tool = new Switch { Broken = true };
        tool.Initialize();

        tool.IsActive = true;

        Assert.IsType<InvalidOperationException>(app.Shown);
        Assert.False(tool.IsWorking || tool.IsActive);
    }

    [Fact]
    public void An_invalid_tool_stays_inactive()
    {
        var tool = new Switch { Valid = false };
        tool.Initialize();

        tool.IsActive = true;

        Assert.True(tool.On);
        Assert.False(tool.IsValid || tool.IsActive);
    }
}
