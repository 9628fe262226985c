/*
 * Defines the row view models that IslandsViewModel binds for payments, cycles, islands and upload
 * keys. Each row copies display text from its source record once, in its constructor, so a later
 * change to the record shows only when a new row is built. Edit rights are read once from the
 * parent's CanEdit flags and double as the commands' can-execute checks. The commands do no work
 * themselves; they call back into the parent with the row's Id or name.
 */
using System.Collections.Generic;
using VeldeRo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velopack;

namespace VeldeRo.App.ViewModels;

public sealed partial class PaymentRowVm : ObservableObject
{
    public string Id { get; }
    public string DirectionLabel { get; }
    public string AmountText { get; }
    public string PeriodText { get; }
    public string DueText { get; }
    /// <summary>
    /// The only observable field, so the user can pick another value from StatusOptions before
    /// saving; it starts as the record's status.
    /// </summary>
    [ObservableProperty] private string _status;
    public bool CanEdit { get; }
    public IReadOnlyList<string> StatusOptions => IslandsViewModel.PaymentStatuses;
    public IRelayCommand SaveStatusCommand { get; }
    public IRelayCommand DeleteCommand { get; }

    public PaymentRowVm(IslandsViewModel p, AppPayment pay)
    {
        Id = pay.Id;
        // Any other direction value, including an unknown one, is labelled member -> owner.
        DirectionLabel = pay.Direction == "owner_to_member" ? "owner -> member" : "member -> owner";
        AmountText = IslandsViewModel.Silver(pay.Amount);
        PeriodText = string.IsNullOrWhiteSpace(pay.Period) ? "-" : pay.Period;
        DueText = pay.DueDate?.ToLocalTime().ToString("yyyy-MM-dd") ?? "-";
        _status = pay.Status;
        CanEdit = p.CanEditPayments;
        // The lambda reads Status when it runs, so the value saved is the current selection, not
        // the one from construction.
        SaveStatusCommand = new RelayCommand(() => p.SetPaymentStatus(Id, Status), () => CanEdit);
        DeleteCommand = new RelayCommand(() => p.DeletePayment(Id), () => CanEdit);
    }
}

public sealed class CycleRowVm : ObservableObject
{
    public string Id { get; }
    public string Day { get; }
    public string IslandsText { get; }
    public string AmountText { get; }
    public string Notes { get; }
    public double BarWidth { get; }
    public bool CanEdit { get; }
    public IRelayCommand DeleteCommand { get; }

    public CycleRowVm(IslandsViewModel p, AppCycle c, double barWidth)
    {
        Id = c.Id;
        Day = c.Day;
        IslandsText = c.Islands.ToString();
        AmountText = IslandsViewModel.Silver(c.Amount);
        // Whitespace-only notes are blanked to an empty string.
        Notes = string.IsNullOrWhiteSpace(c.Notes) ? "" : c.Notes;
        BarWidth = barWidth;
        CanEdit = p.CanEditCycles;
        DeleteCommand = new RelayCommand(() => p.DeleteCycle(Id), () => CanEdit);
    }
}

public sealed class IslandRowVm : ObservableObject
{
    public string Name { get; }
    public string City { get; }
    public string Tier { get; }
    public string Plots { get; }
    public string SetupSummary { get; }
    public bool CanEdit { get; }
    public IRelayCommand EditCommand { get; }
    public IRelayCommand RemoveCommand { get; }

    public IslandRowVm(IslandsViewModel p, string name, string city, string tier, string plots, string setupSummary, IslandSetupPatch setup)
    {
        Name = name;
        City = city;
        Tier = tier;
        Plots = plots;
        SetupSummary = setupSummary;
        CanEdit = p.CanEditIslandSetup;
        // The setup patch is captured, so Edit hands the parent the same patch this row was built
        // from.
        EditCommand = new RelayCommand(() => p.LoadSetupEditor(name, setup), () => CanEdit);
        RemoveCommand = new RelayCommand(() => p.RemoveIsland(name), () => CanEdit);
    }
}

public sealed class KeyRowVm : ObservableObject
{
    public string Id { get; }
    public string Label { get; }
    public string Created { get; }
    public string LastUsed { get; }
    public string StatusText { get; }
    public bool CanRevoke { get; }
    public IRelayCommand RevokeCommand { get; }

    public KeyRowVm(IslandsViewModel p, AppUploadKey k)
    {
        Id = k.Id;
        Label = k.Label;
        Created = k.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        // A key that was never used shows "never".
        LastUsed = k.LastUsedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "never";
        StatusText = k.RevokedAt is null ? "active" : "revoked";
        // Any RevokedAt value, whatever its time, makes the key revoked, and RevokeCommand then
        // cannot execute again.
        CanRevoke = k.RevokedAt is null;
        RevokeCommand = new RelayCommand(() => p.RevokeKey(Id), () => CanRevoke);
    }
}
