/*
 * Contract for controls that can paint a region of their backdrop.
 */
using System.Drawing;

namespace Solrovik
{
    interface ISceneBackground
    {
        void PaintBackdrop(Graphics graphics, Rectangle source);
    }
}
