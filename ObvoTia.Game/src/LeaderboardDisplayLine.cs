/*
 * Shows one leaderboard row: position, name and formatted time, or a placeholder when the slot is
 * empty. Show and ShowEmpty store the values, grow the row with a tween and call Refresh to write
 * the text, while Hide sets the scale back to zero.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;

public class LeaderboardDisplayLine : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI positionTextMesh;

    [SerializeField] private TextMeshProUGUI playerNameTextMesh;
    [SerializeField] private TextMeshProUGUI playerTimeTextMesh;

    [SerializeField] private TextWave textWave;

    [SerializeField] private RectTransform rect;

    /// <summary>
    /// Drives the text wave in Show and is set only there.
    /// </summary>
    private bool isHighlighted;


    private string playerName = string.Empty;
    private string time = string.Empty;
    private byte position;
    private bool isEmpty;
    private Sequence bounceSeq;

    private void Awake()
    {
        rect.localScale = Vector2.zero;
        textWave.shouldWave = false;
    }

    public void Hide()
    {
        if (bounceSeq != null)
        {
            bounceSeq.Kill();
            bounceSeq = null;
        }

        rect.localScale = Vector2.zero;
    }

    public void ShowEmpty(byte position)
    {
        isEmpty = true;
        this.position = position;

        // Lower rows take longer to grow: position 1 takes 0.3 s and position 5 takes 0.7 s.
        rect.DOScale(1f, 0.2f + position * 0.1f).SetEase(Ease.InBounce);

        Refresh();
    }

    public void Show(byte position, string playerName, double time, bool isHighlighted = false)
    {
        isEmpty = false;
        this.position = position;

        this.playerName = playerName;
        // The time arrives in milliseconds and is stored already formatted.
        this.time = TimeSpan.FromMilliseconds(time).ToFinishTimeString();

        this.isHighlighted = isHighlighted;

        rect.DOScale(1f, 0.2f + position * 0.1f).SetEase(Ease.InBounce);

        Refresh();
        // Set after Refresh so the wave follows the latest highlight flag; ShowEmpty leaves the
        // wave as it was.
        textWave.shouldWave = this.isHighlighted;
    }

    public void Refresh()
    {
        if (isEmpty)
        {
            playerTimeTextMesh.text = "--:--:---";
            playerNameTextMesh.text = string.Empty;
        }
        else
        {
            playerTimeTextMesh.text = time;
            playerNameTextMesh.text = playerName;
        }

        positionTextMesh.text = position.ToString();
    }

    /// <summary>
    /// Disabling or destroying the row resets its scale to zero.
    /// </summary>
    private void OnDisable()
    {
        Hide();
    }
    private void OnDestroy()
    {
        Hide();
    }
}
