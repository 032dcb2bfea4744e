/*
 * Fakes an outline around a TextMesh by drawing eight copies around it. Start creates eight child
 * TextMesh objects, each with a copied material and the source's sorting and layer. LateUpdate
 * then copies the source text and formatting to every child each frame and moves each child to one
 * of eight neighbouring offsets scaled by pixelSize. Because LateUpdate runs after Update, text
 * changes made in the same frame also reach the copies.
 */
using UnityEngine;

/// <summary>
/// Add outline to text.
/// </summary>
public class TextOutline : MonoBehaviour
{
  private TextMesh textMesh;
  private MeshRenderer meshRenderer;
  
  public float pixelSize = 1f;
  public Color outlineColor = Color.black;

  void Start()
  {
    textMesh = GetComponent<TextMesh>();
    meshRenderer = GetComponent<MeshRenderer>();
    
    // The count of eight matches the eight directions that GetOffset returns.
    for (int i = 0; i < 8; i++)
    {
      var outline = new GameObject("outline", typeof(TextMesh));
      outline.transform.parent = transform;
      outline.transform.localScale = new Vector3(1, 1, 1);
      
      var mr = outline.GetComponent<MeshRenderer>();
      mr.material = new Material(meshRenderer.material);
      mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      mr.receiveShadows = false;
      mr.sortingLayerID = meshRenderer.sortingLayerID;
      mr.sortingLayerName = meshRenderer.sortingLayerName;
      mr.gameObject.layer = meshRenderer.gameObject.layer;
    }
  }
  
  void LateUpdate()
  {
    // The alpha is squared, so text at 0.5 alpha gives an outline at 0.25, and the outline fades
    // faster than the text.
    outlineColor.a = textMesh.color.a * textMesh.color.a;
    // This loops over every child, so any other child of this object must also carry a TextMesh
    // and a MeshRenderer.
    for (int i = 0; i < transform.childCount; i++)
    {
      TextMesh outline = transform.GetChild(i).GetComponent<TextMesh>();
      outline.color = outlineColor;
      
      outline.text = textMesh.text;
      outline.alignment = textMesh.alignment;
      outline.anchor = textMesh.anchor;
      outline.characterSize = textMesh.characterSize;
      outline.font = textMesh.font;
      outline.fontSize = textMesh.fontSize;
      outline.fontStyle = textMesh.fontStyle;
      outline.richText = textMesh.richText;
      outline.tabSize = textMesh.tabSize;
      outline.lineSpacing = textMesh.lineSpacing;
      outline.offsetZ = textMesh.offsetZ;

      // The offset is in world space and ignores the object's rotation. For example, i = 3 places
      // the copy at (+1, -1) times pixelSize, which is down and to the right.
      outline.transform.position = transform.position + GetOffset(i) * pixelSize;

      MeshRenderer otherMesh = transform.GetChild(i).GetComponent<MeshRenderer>();
      otherMesh.sortingLayerID = meshRenderer.sortingLayerID;
      otherMesh.sortingLayerName = meshRenderer.sortingLayerName;
    }
  }
  
  private Vector3 GetOffset(int i)
  {
    // Directions run clockwise from up: even indices are up, right, down and left, and odd indices
    // are the diagonals between them.
    switch (i % 8)
    {
      case 0: return new Vector3(0, +1, 0);
      case 1: return new Vector3(+1, +1, 0);
      case 2: return new Vector3(+1, 0, 0);
      case 3: return new Vector3(+1, -1, 0);
      case 4: return new Vector3(0, -1, 0);
      case 5: return new Vector3(-1, -1, 0);
      case 6: return new Vector3(-1, 0, 0);
      case 7: return new Vector3(-1, +1, 0);
      default: return Vector3.zero;
    }
  }
}
