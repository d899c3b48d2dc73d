/*
 * Lets the user enter a delegation code, send it as a delegate request, and learn the outcome from
 * the reply that App.ResponseService later reports through AfterResponseHandled. The request id
 * returned by App.RequestService.DelegateRequest is kept in _reqId, and the handler uses it to
 * pick this request's reply out of all the responses the service reports. The handler is attached
 * in the constructor and detached only in Dispose, so Dispose must be called when the window goes
 * away, or the service keeps calling back into this instance.
 */
using System;
using ArmCross.Services;
using ArmCross.Services.RequestService;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using Avalonia.Controls;
using ReactiveUI;

namespace ArmCross.ViewModels;

public class AcceptDelegationViewModel : ViewModelBase, IDisposable
{
    private string _DelegationCode;

    private IReactiveCommand _CancelCommand;

    private IReactiveCommand _AcceptCommand;

    public string DelegationCode
    {
        get => _DelegationCode;
        set => this.RaiseAndSetIfChanged(ref _DelegationCode, value);
    }

    public IReactiveCommand CancelCommand
    {
        get => _CancelCommand;
        set => this.RaiseAndSetIfChanged(ref _CancelCommand, value);
    }

    public IReactiveCommand AcceptCommand
    {
        get => _AcceptCommand;
        set => this.RaiseAndSetIfChanged(ref _AcceptCommand, value);
    }

    /// <summary>
    /// Id of the last request sent; it stays 0 until Accept sends something.
    /// </summary>
    private uint _reqId = 0;
    public AcceptDelegationViewModel()
    {
        CancelCommand = ReactiveCommand.Create(Cancel);
        AcceptCommand = ReactiveCommand.Create(Accept);

        App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
    }
    /// <summary>
    /// Runs for every response the service handles. Message boxes and the window close are queued
    /// through App.ShellService.AddAction rather than run directly from this callback.
    /// </summary>
    private void ResponseService_AfterResponseHandled(Models.DozorEmptyResponseModel response, string packet)
    {
        try
        {
            if (response.Id == _reqId)
            {
                // Only a Result above zero counts as accepted; zero or a negative code shows an
                // error text built by ErrorHandler.GetErrorMessage.
                if (response.Result > 0)
                {
                    App.ShellService.AddAction(() => MessageBoxControl.MB.Show(
                        App.StringResourcesService["delegationAccepted"],
                        App.StringResourcesService["successfully"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Information, null));
                    
                    // The window closes only when the bound UserControl is a Window; otherwise the
                    // success message still appears.
                    var w = UserControl as Window;
                    if (w is not null)
                    {
                        App.ShellService.AddAction(() => w.Close());
                    }
                }
                else
                {
                    App.ShellService.AddAction(() => MessageBoxControl.MB.Show(
                        App.StringResourcesService["errorWhileDelegationRequest"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                        App.StringResourcesService["error"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Error));
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged here instead of being passed back to the response service.
            App.LogService.Print(ex);
        }
    }
    private void Cancel()
    {
        var w = UserControl as Window;
        if (w is not null)
        {
            w.Close();
        }
    }
    
    private void Accept()
    {
        // A null or empty code sends nothing and leaves _reqId as it was.
        if (DelegationCode is not null && DelegationCode.Length >0)
            _reqId = App.RequestService.DelegateRequest(DelegationCode);
    }

    public void Dispose()
    {
        App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
    }
}
