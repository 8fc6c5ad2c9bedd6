<?php
// Code written for the n-gram stand-in doc-summary model: declarations and their summaries.
class Repository
{
    /** Returns the name. */
    public function getName() { return $this->name; }
    /** Sets the name. */
    public function setName($name) { $this->name = $name; }
    /** Returns the identifier. */
    public function getId() { return $this->id; }
    /** Counts the items. */
    public function count($items) { return count($items); }
    /** Saves the entity to the database. */
    public function save($value) { }
    /** Deletes the entity from the database. */
    public function delete($id) { }
    /** Finds the entity by its identifier. */
    public function find($id) { }
    /** Renders the view. */
    public function render() { }
    /** Returns the value. */
    public function get($name) { return $this->data[$name]; }
    /** Sets the value. */
    public function set($name, $value) { $this->data[$name] = $value; }
}
