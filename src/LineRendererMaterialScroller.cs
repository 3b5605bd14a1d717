/*
 * Scrolls the texture on this object's LineRenderer by adding scrollSpeed times the frame time to
 * offset every frame and writing the result into the _BaseMap_ST tiling-offset vector through a
 * MaterialPropertyBlock, which Start must create first.
 */
using UnityEngine;

public class LineRendererMaterialScroller : MonoBehaviour
{
    #region Unity Lifecycle

    private void Start()
    {
        _propertyBlock = new MaterialPropertyBlock();
        _lineRenderer = GetComponent<LineRenderer>();
    }

    private void Update()
    {
        offset += scrollSpeed * Time.deltaTime;
        // Reading the renderer's current block first keeps any other per-renderer properties
        // already set on it.
        _lineRenderer.GetPropertyBlock(_propertyBlock);
        // Tiling stays fixed at 1,1 and the offset grows without wrapping; with speed (1,0), after
        // 2 seconds it is (2,0).
        _propertyBlock.SetVector(BaseMapSt, new Vector4(1, 1, offset.x, offset.y));
        _lineRenderer.SetPropertyBlock(_propertyBlock);
    }

    #endregion

    #region Data

    [SerializeField] private Vector2 scrollSpeed = Vector2.one;
    [SerializeField] private Vector2 offset = Vector2.zero;


    private static readonly int BaseMapSt = Shader.PropertyToID("_BaseMap_ST");
    private MaterialPropertyBlock _propertyBlock;
    private LineRenderer _lineRenderer;

    #endregion
}
