/*
 * Map display mode: conversion results or simulated current position.
 */
namespace GeoConverterJP.ViewModels;

/// <summary>地図の表示モード（変換結果／現在地のシミュレーション）。</summary>
public enum MapDisplayMode
{
    Conversion,
    Simulation,
}
