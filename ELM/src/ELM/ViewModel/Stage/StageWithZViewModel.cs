/*
 * Wraps a StageWithZ model for binding: Z reads and writes go straight to the model, the model's
 * ZChanged event is turned into a Z property notification, and Width and Height come from the
 * nested StageViewModel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.ThreeD;

namespace ELM.ViewModel.Stage;

public class StageWithZViewModel : ObservableObject
{
    #region Constructors
    public StageWithZViewModel(StageWithZ stage, StageViewModel vm)
    {
        this.Model = stage;
        // The model holds this handler until Cleanup detaches it.
        stage.ZChanged += Stage_ZChanged;
        this.StageViewModel = vm;
    }

    public void Cleanup()
    {
        this.Model.ZChanged -= Stage_ZChanged;
        this.StageViewModel.Cleanup();
    }
    #endregion

    #region Properties

    #region Size access

    public int Width => this.StageViewModel.Width;
    public int Height => this.StageViewModel.Height;
    #endregion

    /// <summary>
    /// The setter raises no notification itself; bound views learn of the change only through the
    /// model's ZChanged event reaching Stage_ZChanged.
    /// </summary>
    public double Z { get => Model.Z; set => Model.Z = value; }
    public StageWithZ Model { get; }

    public StageViewModel StageViewModel { get; }
    #endregion

    private void Stage_ZChanged(object sender, double a)
    {
        this.OnPropertyChanged(nameof(Z));
    }

}
