/*
 * Runs a supplied action when disposed, optionally running a paired setup action in the
 * constructor, so setup and teardown wrap a using block; NoAction is a shared do-nothing instance.
 */
namespace TalreVan.TortaZa;

public sealed class DisposableAction: IDisposable
{
    private static readonly DisposableAction noAction = new(() => { });
    public static DisposableAction NoAction => noAction;

    private readonly Action disposeAction;

    public DisposableAction(Action disposeAction)
    {
        this.disposeAction = disposeAction;
    }

    public DisposableAction(Action createAction, Action disposeAction): this(disposeAction)
    {
        if (createAction == null) throw new ArgumentNullException("createAction");

        createAction();
    }

    public void Dispose()
    {
        disposeAction();
    }
}
