/*
 * Delegate receiving a scene frame plus options passed read-only by reference.
 */
using JalleDor.Graphics;
using JalleDor.Scene;

namespace JalleDor.Render;

internal delegate void SceneRenderAction(SceneFrame frame, in RenderOptions options);
