using Gartetix.Core.Enums;
using Gartetix.Services.Recording;
using static Gartetix.Core.Enums.RecordingState;

namespace Gartetix.Tests.Recording;

/// The recording state the view models, the shortcuts and the hub read: the moves it makes and the
/// ones it refuses.
public class RecordingStateMachineTests
{
    [Theory]
    [InlineData(Idle, Preparing)]
    [InlineData(Preparing, RecordingState.Recording)]
    [InlineData(Preparing, Idle)]
    [InlineData(RecordingState.Recording, Paused)]
    [InlineData(Paused, RecordingState.Recording)]
    [InlineData(RecordingState.Recording, Completing)]
    [InlineData(Paused, Completing)]
    [InlineData(RecordingState.Recording, Idle)]
    [InlineData(Completing, Uploading)]
    [InlineData(Uploading, Idle)]
    public void A_legal_move_changes_the_state_and_is_announced(RecordingState from, RecordingState to)
    {
        var machine = At(from);
        RecordingStateChangedEventArgs? seen = null;
        machine.StateChanged += (_, e) => seen = e;

        Assert.True(machine.TryTransition(to, [from]));

        Assert.Equal(to, machine.State);
        Assert.Equal((from, to), (seen?.PreviousState, seen?.CurrentState));
    }

    [Theory]
    [InlineData(Idle, RecordingState.Recording)]
    [InlineData(Idle, Paused)]
    [InlineData(Preparing, Paused)]
    [InlineData(Completing, RecordingState.Recording)]
    [InlineData(Completing, Paused)]
    [InlineData(Uploading, RecordingState.Recording)]
    [InlineData(Idle, CountingDown)]
    [InlineData(Preparing, CountingDown)]
    public void An_illegal_move_is_refused_and_changes_nothing(RecordingState from, RecordingState to)
    {
        var machine = At(from);
        var raised = false;
        machine.StateChanged += (_, _) => raised = true;

        Assert.False(machine.TryTransition(to, [from]));

        Assert.Equal(from, machine.State);
        Assert.False(raised);
    }

    [Fact]
    public void A_legal_move_from_a_state_the_caller_did_not_expect_is_refused()
    {
        var machine = At(Paused);

        Assert.False(machine.TryTransition(Completing, [RecordingState.Recording]));

        Assert.Equal(Paused, machine.State);
    }

    [Fact]
    public void A_named_step_throws_on_an_illegal_move()
    {
        var machine = new RecordingStateMachine();

        Assert.Throws<InvalidOperationException>(() => machine.Pause());
        Assert.Equal(Idle, machine.State);
    }

    [Fact]
    public void Reset_reaches_idle_from_anywhere()
    {
        var machine = At(Completing);

        machine.ResetToIdle();

        Assert.Equal(Idle, machine.State);
    }

    static RecordingStateMachine At(RecordingState state)
    {
        var machine = new RecordingStateMachine();
        machine.ForceState(state);
        return machine;
    }
}
