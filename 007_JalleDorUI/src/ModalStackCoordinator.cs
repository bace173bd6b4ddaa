/*
 * Tracks each owner window's modal children and the blocked state of the owner's host. Pushing the
 * first modal blocks the owner and removing the last one unblocks it. FindTopmostModal follows the
 * newest open modal down the ownership chain to find the window that should be activated.
 */
namespace JalleDor.UI;

internal static class ModalStackCoordinator
{
    public static void ValidateOwnership(Window child, Window owner)
    {
        if (owner == null)
        {
            throw new ArgumentNullException(nameof(owner));
        }

        if (ReferenceEquals(child, owner))
        {
            throw new InvalidOperationException("A window cannot be its own owner.");
        }

        if (owner.IsClosed || !owner.IsShown || owner.Host == null)
        {
            throw new InvalidOperationException("The owner window must be shown and open before displaying a child or modal window.");
        }

        // Walks up from the owner. For example, if A owns B, showing A with owner B finds A in B's
        // chain and throws.
        for (var ancestor = owner; ancestor != null; ancestor = ancestor.Owner)
        {
            if (ReferenceEquals(ancestor, child))
            {
                throw new InvalidOperationException("Circular window ownership is not allowed.");
            }
        }
    }

    public static void PushModal(Window owner, Window modal)
    {
        var children = owner.ModalChildrenInternal;
        if (children.Contains(modal))
        {
            return;
        }

        children.Add(modal);
        // Only the change from zero to one modal child blocks the host, so further modals do not
        // block it again.
        if (children.Count == 1)
        {
            var host = owner.Host;
            if (host != null && !owner.IsClosed)
            {
                host.IsModalBlocked = true;
                host.Window.SetModalBlocked(true);
            }
        }
    }

    public static void PopModal(Window owner, Window modal, bool reactivateTarget)
    {
        var children = owner.ModalChildrenInternal;
        if (!children.Remove(modal))
        {
            return;
        }

        if (children.Count == 0)
        {
            var host = owner.Host;
            if (host != null && !owner.IsClosed)
            {
                host.IsModalBlocked = false;
                host.Window.SetModalBlocked(false);
                // The owner is reactivated only if its own IsModalBlocked still reads false.
                if (reactivateTarget && !owner.IsModalBlocked)
                {
                    owner.Activate();
                }
            }
        }
        else if (reactivateTarget)
        {
            var next = FindTopmostModal(owner);
            if (next != null && !next.IsClosed)
            {
                next.Activate();
            }
        }
    }

    public static Window? FindTopmostModal(Window root)
    {
        Window? current = root;
        Window? last = null;
        var depth = 0;
        // The depth limit of 64 stops the walk on very long or cyclic chains.
        while (current != null && depth++ < 64)
        {
            var list = current.ModalChildrenInternal;
            Window? pick = null;
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (!list[i].IsClosed)
                {
                    pick = list[i];
                    break;
                }
            }

            if (pick == null)
            {
                break;
            }

            last = pick;
            current = pick;
        }

        return last;
    }

    public static void ActivateTopmostModal(Window blockedOwner)
    {
        var top = FindTopmostModal(blockedOwner);
        if (top != null && !top.IsClosed)
        {
            top.Activate();
        }
    }
}
