/*
 * Checks the onboarding screen order that OnboardingFlow.NextStep gives for a set of state flags,
 * how screens map to persisted steps, and how the startup route is chosen. The first test walks
 * NextStep from Bonjour to Pret, then saves a step with one SettingsService and reads it with a
 * second one over the same folder, which stands for a restart. Other tests cover the detour
 * screens, the startup route table and the trial button's gesture.
 */
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

public class OnboardingFlowTests
{
    [Fact]
    public void TheScreensFollowInOrderAndResumeAfterARestartWhereTheyWere()
    {
        using var dir = new TempDir();
        // Model ready and no shortcut conflict, so the walk never enters ConflitTouche or Attente
        // and goes straight through Touche and Dictee.
        var etat = new OnboardingState(ModelePret: true, RaccourciEnConflit: false, IaConfiguree: false);
        var vus = new List<OnboardingScreen> { OnboardingScreen.Bonjour };
        while (vus[^1] != OnboardingScreen.Pret) vus.Add(OnboardingFlow.NextStep(vus[^1], etat));
        Assert.Equal(new[] { OnboardingScreen.Bonjour, OnboardingScreen.Micro, OnboardingScreen.Touche, OnboardingScreen.Dictee,
            OnboardingScreen.Ia, OnboardingScreen.Gestes, OnboardingScreen.Pret }, vus);

        // As App.PersisterLEtapeDuParcours does on each screen change, then a new start.
        var first = new SettingsService(new Logger(dir.File("logs")), dir.Path);
        // EtapeAPersister turns a screen into the value stored in settings; the App code calls it
        // on each screen change.
        first.Current.Onboarding.Step = OnboardingFlow.EtapeAPersister(OnboardingScreen.Ia);
        Assert.True(first.Save().Succeeded);
        // A fresh instance over the same folder and log file; only Load brings back what the first
        // one saved.
        var second = new SettingsService(new Logger(dir.File("logs")), dir.Path);
        second.Load();
        // Completed was never set, so the route is Parcours even though the model is present.
        Assert.Equal(StartupRouteKind.Parcours, OnboardingFlow.StartupRoute(second.Current.Onboarding, modelePresent: true));
        // Reprendre turns the stored step back into the screen to show.
        Assert.Equal(OnboardingScreen.Ia, OnboardingFlow.Reprendre(second.Current.Onboarding.Step));
    }

    [Fact]
    public void DetoursPersistAsTheStepTheyStandForAndLeadOnByTheState()
    {
        // A missing model and a conflicting shortcut each add a detour: Micro goes to
        // ConflitTouche, then Attente, then Ia.
        var sansModele = new OnboardingState(ModelePret: false, RaccourciEnConflit: true, IaConfiguree: false);
        Assert.Equal(OnboardingScreen.ConflitTouche, OnboardingFlow.NextStep(OnboardingScreen.Micro, sansModele));
        Assert.Equal(OnboardingScreen.Attente, OnboardingFlow.NextStep(OnboardingScreen.ConflitTouche, sansModele));
        Assert.Equal(OnboardingScreen.Ia, OnboardingFlow.NextStep(OnboardingScreen.Attente, sansModele));
        // Attente sits where Dictee would and stores the same step, so a restart there resumes at
        // Dictee's step.
        Assert.Equal(OnboardingFlow.EtapeAPersister(OnboardingScreen.Dictee), OnboardingFlow.EtapeAPersister(OnboardingScreen.Attente));
        Assert.Equal(OnboardingFlow.EtapeAPersister(OnboardingScreen.Touche), OnboardingFlow.EtapeAPersister(OnboardingScreen.ConflitTouche));
        // Passer skips the rest of the flow and goes straight to Pret.
        Assert.Equal(OnboardingScreen.Pret, OnboardingFlow.Passer(OnboardingScreen.Micro));
    }

    /// <summary>
    /// Without Completed the route is always Parcours; once completed, a missing model gives
    /// Telechargement and a present one Normal.
    /// </summary>
    [Theory]
    [InlineData(false, true, StartupRouteKind.Parcours)]
    [InlineData(false, false, StartupRouteKind.Parcours)]
    [InlineData(true, false, StartupRouteKind.Telechargement)]
    [InlineData(true, true, StartupRouteKind.Normal)]
    public void TheStartupRouteFollowsTheOnboardingAndTheModel(bool completed, bool model, StartupRouteKind route)
        => Assert.Equal(route, OnboardingFlow.StartupRoute(new OnboardingSettings { Completed = completed }, model));

    /// <summary>
    /// Idle starts a trial dictation, Listening stops it, and Injecting gives no gesture.
    /// </summary>
    [Theory]
    [InlineData(AppState.Idle, GesteDEssai.Demarrer)]
    [InlineData(AppState.Listening, GesteDEssai.Arreter)]
    [InlineData(AppState.Injecting, GesteDEssai.Rien)]
    public void TheTrialButtonStartsFromIdleAndStopsADictationUnderWay(AppState etat, GesteDEssai geste)
        => Assert.Equal(geste, OnboardingDictee.Geste(etat));
}
