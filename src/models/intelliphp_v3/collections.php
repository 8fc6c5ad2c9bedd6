<?php
// Code written for the n-gram stand-in model: everyday PHP.
$items = [1, 2, 3];
foreach ($items as $item) {
    echo $item;
}
$result = [];
foreach ($items as $key => $value) {
    $result[$key] = $value;
}
foreach ($items as $item) {
    $result[] = $item;
}
for ($i = 0; $i < count($items); $i++) {
    echo $items[$i];
}
$count = count($items);
$result = array_map(fn($item) => $item * 2, $items);
$result = array_filter($items, fn($value) => $value > 0);
foreach ($result as $item) {
    echo $item;
}
if (isset($items[0])) {
    return $items[0];
}
if ($count > 0) {
    return $result;
}
$name = implode(', ', $items);
$items = explode(',', $name);
while ($i < $count) {
    $i++;
}
foreach ($data as $key => $value) {
    echo $key;
}
