/*
 * Unity component carrying only an expiry flag and label.
 */
using System;
using UnityEngine;

namespace PeakCompanion.Core
{
    internal sealed class CompanionGripTag : MonoBehaviour
    {
        public bool IsExpired;
        /// <summary>
        /// Starts empty, not null.
        /// </summary>
        public String DisplayLabel = String.Empty;
    }
}
