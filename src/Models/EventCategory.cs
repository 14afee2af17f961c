/*
 * Join row between an event and a category; Position sets their order in CategoryColorList and the
 * edit dialog.
 */
namespace CalendarApp.Models;

/// <summary>予定とカテゴリの結び付き（Position は配置順）。テーブル EventCategories。</summary>
public class EventCategory
{
    public int EventId { get; set; }
    public CalendarEvent? Event { get; set; }
    public int CategoryId { get; set; }
    public Category? Category { get; set; }
    public int Position { get; set; }
}
